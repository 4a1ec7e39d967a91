using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Контроллер Single-Instance функционирования.
    /// Предотвращает запуск нескольких процессов и переправляет аргументы/файлы в уже запущенное окно (первый экземпляр).
    /// </summary>
    public class SingleInstanceController : IDisposable
    {
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current session, so each session can run its
        /// own instance.
        /// </summary>
        private const string MutexName = "Local\\BC_Share_Helper_SingleInstance_Mutex_98a72b";
        private const string PipeName = "BC_Share_Helper_SingleInstance_Pipe_98a72b";

        private Mutex? _mutex;
        private bool _isFirstInstance;
        private CancellationTokenSource? _pipeCts;

        public bool IsFirstInstance => _isFirstInstance;

        /// <summary>
        /// Событие получения пути к файлам из другого экземпляра
        /// </summary>
        public event Action<string[]>? FilesReceived;

        /// <summary>
        /// Проверяет, является ли текущий процесс первым экземпляром приложения.
        /// </summary>
        public bool CheckIsFirstInstance()
        {
            try
            {
                // The out flag is true only when this call created the mutex. initiallyOwned takes
                // effect only in that case.
                _mutex = new Mutex(initiallyOwned: true, MutexName, out _isFirstInstance);
            }
            catch (AbandonedMutexException)
            {
                // Предыдущий экземпляр аварийно завершился, захватываем мьютекс
                _isFirstInstance = true;
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[SingleInstance] Mutex exception: {ex.Message}");
                // After any other error the process runs as first instance, and _mutex may remain
                // null.
                _isFirstInstance = true; // В случае ошибки безопаснее запускаться
            }

            return _isFirstInstance;
        }

        /// <summary>
        /// Запускает фоновый сервер именованных каналов (Named Pipe) для приема аргументов от вторых экземпляров.
        /// </summary>
        public void StartPipeServer()
        {
            _pipeCts = new CancellationTokenSource();
            Task.Run(() => RunPipeServerAsync(_pipeCts.Token));
        }

        private async Task RunPipeServerAsync(CancellationToken token)
        {
            AppLogger.Log("[SingleInstance] Pipe server started.");
            
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // MaxAllowedServerInstances lets a new instance wait for connections while
                    // earlier clients are still being read.
                    var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    try
                    {
                        await server.WaitForConnectionAsync(token);
                    }
                    catch
                    {
                        // An unconnected instance has no other owner, so it is disposed here. A
                        // rethrown OperationCanceledException then ends the loop.
                        server.Dispose();
                        throw;
                    }
                    
                    // Каждый клиент обрабатывается в отдельной задаче, чтобы не блокировать ожидание новых клиентов
                    _ = ProcessClientConnectionAsync(server, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    AppLogger.Log($"[SingleInstance] Pipe server exception: {ex.Message}");
                    // The pause keeps repeated failures from spinning, and cancellation during it
                    // stops the loop.
                    try { await Task.Delay(100, token); } catch { break; }
                }
            }

            AppLogger.Log("[SingleInstance] Pipe server stopped.");
        }

        private async Task ProcessClientConnectionAsync(NamedPipeServerStream server, CancellationToken token)
        {
            using (server)
            {
                try
                {
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // ReadToEndAsync completes only once the client closes its end of the pipe.
                    string content = await reader.ReadToEndAsync();
                    
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        // Данные приходят в формате: один путь/аргумент на строку
                        string[] paths = content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        if (paths.Length > 0)
                        {
                            AppLogger.Log($"[SingleInstance] Files received from pipe: {string.Join(", ", paths)}");
                            // This runs on a thread-pool thread, so handlers that touch UI must
                            // marshal to it.
                            FilesReceived?.Invoke(paths);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Log($"[SingleInstance] ProcessClientConnection exception: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Отправляет аргументы текущего приложения в уже запущенный первый экземпляр.
        /// </summary>
        public static bool SendArgsToFirstInstance(string[] args)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // Ждем максимум 4 секунды, чтобы сервер успел принять подключение
                client.Connect(4000);

                using var writer = new StreamWriter(client, Encoding.UTF8);

                foreach (var arg in args)
                {
                    writer.WriteLine(arg);
                }

                writer.Flush();
                // true means the data was written, not that the first instance handled it.
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[SingleInstance] Failed to send args to primary instance: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Освобождает ресурсы и отпускает мьютекс при завершении приложения.
        /// </summary>
        public void Dispose()
        {
            // Cancelling ends the server loop and any pending WaitForConnectionAsync.
            try { _pipeCts?.Cancel(); } catch { }
            if (_mutex != null)
            {
                // Only the first instance owns the mutex. Failures here are swallowed so shutdown
                // never throws.
                if (_isFirstInstance)
                {
                    try { _mutex.ReleaseMutex(); } catch { }
                }

                try { _mutex.Dispose(); } catch { }
                _mutex = null;
            }
        }
    }
}
