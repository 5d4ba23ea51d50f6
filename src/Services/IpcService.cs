/*
 * Receives text messages over a named pipe in a background loop and raises them on the WPF
 * dispatcher, while SendMessage delivers one message as a client. Each connection carries exactly
 * one message, which ends when the sender closes its end of the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace JalraVo.Services
{
    public static class IpcService
    {
        public const string PipeName = "VortexLauncher_Ipc_Pipe";
        /// <summary>
        /// Replaced on every StartServer call; cancelling it makes WaitForConnectionAsync throw,
        /// which breaks the loop.
        /// </summary>
        private static CancellationTokenSource? _cts;

        public static event Action<string>? MessageReceived;

        public static void StartServer()
        {
            _cts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        // A fresh server instance serves each client, so ReadToEndAsync only
                        // returns once the client disposes its stream.
                        using var pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        await pipeServer.WaitForConnectionAsync(_cts.Token);
                        using var reader = new StreamReader(pipeServer, Encoding.UTF8);
                        var msg = await reader.ReadToEndAsync();
                        if (!string.IsNullOrWhiteSpace(msg))
                        {
                            // Handlers run on the UI thread; without a current Application the
                            // message is dropped.
                            Application.Current?.Dispatcher.BeginInvoke(() => MessageReceived?.Invoke(msg.Trim()));
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch
                    {
                        /* Silent: continue listening */
                        await Task.Delay(500);
                    }
                }
            });
        }

        public static bool SendMessage(string message, int timeoutMs = 1500)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // With no listening server this throws after timeoutMs (1500 by default), so the
                // method returns false.
                client.Connect(timeoutMs);
                using var writer = new StreamWriter(client, Encoding.UTF8);
                writer.Write(message);
                writer.Flush();
                return true;
            }
            catch { return false; }
        }
    }
}
