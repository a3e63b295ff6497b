/*
 * Sends one request line over the bridge's named pipe and reads back one reply line for the same
 * Id. Execute connects, checks the pipe server's process id against the verified game, and writes
 * and reads with overlapped I/O that WaitOrCancel bounds with timeouts. It re-verifies the game
 * before returning. Every failure passes through ClassifyFailure, which uses whether a mutation's
 * bytes may already be written to choose between a result-unknown error and a not-submitted error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GarvoVio {
  static class BridgeTransport {
    internal const string PipeName = "SolraBexFallout4Trainer.v1";
    const int ConnectTimeoutMs = 650, ReplyTimeoutMs = 6000;
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CancelIoEx(SafePipeHandle pipe, IntPtr overlapped);

    /// <summary>
    /// On timeout, the pending operation is cancelled and given up to a second to finish, so its
    /// buffer is not released while the OS may still use it. drain collects the outcome, ignoring
    /// the expected failures. If the operation still has not finished, the pipe itself is disposed.
    /// Either way, a TimeoutException follows.
    /// </summary>
    static void WaitOrCancel(NamedPipeClientStream pipe, IAsyncResult operation, int timeoutMs, Action drain, string message) {
      var handle = operation.AsyncWaitHandle;
      if (handle.WaitOne(timeoutMs)) return;
      // Before an overlapped write has completed, the caller's byte array must
      // remain valid; never unwind with a still-pending write.
      CancelIoEx(pipe.SafePipeHandle, IntPtr.Zero);
      // Dispose only after the OS has returned the operation's status.
      // A protocol timeout must never become an infinite client hang.
      if (handle.WaitOne(1000)) try { drain(); } catch (IOException) { } catch (ObjectDisposedException) { } catch (OperationCanceledException) { } finally { handle.Dispose(); }
      else pipe.Dispose();
      throw new TimeoutException(message);
    }

    /// <summary>
    /// Order matters. An existing ResultUnknown passes through unchanged, any failure after a
    /// mutation's write began becomes ResultUnknown, and an earlier mutation failure becomes
    /// BridgeNotSubmitted. Read-only failures are returned as they are.
    /// </summary>
    internal static Exception ClassifyFailure(BridgeRequest request, bool possibleWrite, Exception error) {
      // A ResultUnknown cannot be reclassified or retried as proof that the
      // request was not applied.
      if (error is ResultUnknownException) return error;
      if (possibleWrite) return new ResultUnknownException(request.Id, "Result UNKNOWN: " + error.Message + " Do not repeat this mutation until the original result is verified.");
      if (request.IsMutation) return new BridgeNotSubmittedException(request.Id, "No request bytes were submitted to the game bridge. " + error.Message);
      return error;
    }

    internal static BridgeReply Execute(GameIdentity game, BridgeRequest request) {
      bool possibleWrite = false;
      try {
      using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous)) {
        try { pipe.Connect(ClientRequestPolicy.TransportBudget(ConnectTimeoutMs)); } catch (TimeoutException) { throw new BridgeUnavailableException("Game bridge not connected. Launch Fallout 4 with F4SE after bridge installation."); }
        uint serverPid;
        // Ties the pipe to the verified process, so any other process serving the same pipe name
        // is refused before a byte is sent.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverPid) || serverPid != game.Pid)
          throw new BridgeUnavailableException("The pipe server does not belong to the verified Fallout 4 process. Request blocked.");
        game.VerifyCurrent();
        ClientRequestPolicy.TransportBudget(ReplyTimeoutMs);
        // The strict encoder throws on invalid text instead of substituting characters.
        byte[] bytes = new UTF8Encoding(false, true).GetBytes(request.Line);
        int writeTimeout = ClientRequestPolicy.TransportBudget(ReplyTimeoutMs);
        // Overlapped IPC cannot wait indefinitely because a hung game stops draining the pipe.
        possibleWrite = request.IsMutation;
        var write = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
        WaitOrCancel(pipe, write, writeTimeout, () => pipe.EndWrite(write), "Failed to confirm within 10 seconds; result unconfirmed while writing to the game bridge.");
        using (var handle = write.AsyncWaitHandle) pipe.EndWrite(write);

        var deadline = DateTime.UtcNow.AddMilliseconds(ClientRequestPolicy.TransportBudget(ReplyTimeoutMs));
        var response = new List<byte>();
        var buffer = new byte[1024];
        // Bytes are gathered until the first newline. The text before it is parsed, and anything
        // after it in the same read is ignored. If no newline arrives within the size limit, the
        // loop ends with InvalidDataException.
        while (response.Count < 8192) {
          int readTimeout = Math.Min(ClientRequestPolicy.TransportBudget(ReplyTimeoutMs),
              (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds));
          if (DateTime.UtcNow >= deadline) throw new TimeoutException("Timed out waiting for game-thread completion.");
          var read = pipe.BeginRead(buffer, 0, buffer.Length, null, null);
          WaitOrCancel(pipe, read, readTimeout, () => pipe.EndRead(read), "Timed out waiting for game-thread completion.");
          int count; using (var handle = read.AsyncWaitHandle) count = pipe.EndRead(read);
          // A zero-byte read means the server closed the pipe.
          if (count == 0) throw new EndOfStreamException("The game bridge closed without a complete result.");
          for (int i = 0; i < count; i++) {
            if (buffer[i] == 10) {
              string text = new UTF8Encoding(false, true).GetString(response.ToArray());
              var reply = BridgeReply.Parse(text, request.Id);
              game.VerifyCurrent();
              // An UNKNOWN error on a mutation is thrown instead of returned, keeping the original
              // Id as the one to check.
              if (request.IsMutation && reply.IsUnknown) throw new ResultUnknownException(request.Id, reply.Detail + " Do not retry with a new request ID.");
              return reply;
            }
            response.Add(buffer[i]);
          }
        }
        throw new InvalidDataException("The game bridge response exceeded the protocol limit.");
      }
      } catch (Exception ex) {
        var classified = ClassifyFailure(request, possibleWrite, ex);
        // A bare throw keeps the original stack when classification left the exception unchanged.
        if (ReferenceEquals(classified, ex)) throw; throw classified;
      }
    }
  }
}
