/*
 * Sends a slice of a byte array as an HTTP request body in 64 KB pieces. It can pace the writes to
 * a bytes-per-second limit and reports the running total of bytes sent to a callback. The length
 * is reported up front through TryComputeLength, so the body size is known before serialization
 * starts. The cancellation token from construction is checked before each piece and passed to
 * every write and delay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Класс HttpContent для отправки байтов с замером прогресса и ограничением скорости (Throttling).
    /// </summary>
    internal class ProgressByteArrayContent : HttpContent
    {
        private readonly byte[] _content;
        /// <summary>
        /// Offset and count must describe a range inside _content; the constructor does not check
        /// them, and WriteAsync receives them as given.
        /// </summary>
        private readonly int _offset;
        private readonly int _count;
        private readonly Action<long>? _onProgress;
        /// <summary>
        /// Zero or a negative value means no pacing, because throttling runs only when this is
        /// above zero.
        /// </summary>
        private readonly long _speedLimitBytesPerSec;
        private readonly CancellationToken _cancellationToken;

        private const int BufferSize = 64 * 1024; // 64 KB chunks for Throttling control

        /// <summary>
        /// Sends the whole array, from offset 0 for its full length.
        /// </summary>
        public ProgressByteArrayContent(byte[] content, Action<long>? onProgress, long speedLimitBytesPerSec = 0, CancellationToken cancellationToken = default)
            : this(content, 0, content.Length, onProgress, speedLimitBytesPerSec, cancellationToken)
        {
        }

        public ProgressByteArrayContent(byte[] content, int offset, int count, Action<long>? onProgress, long speedLimitBytesPerSec = 0, CancellationToken cancellationToken = default)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _offset = offset;
            _count = count;
            _onProgress = onProgress;
            _speedLimitBytesPerSec = speedLimitBytesPerSec;
            _cancellationToken = cancellationToken;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            int sent = 0;
            var sw = Stopwatch.StartNew();
            long lastReportMs = 0;

            while (sent < _count)
            {
                _cancellationToken.ThrowIfCancellationRequested();

                // The last piece may be smaller. For example, a count of 150000 is sent as 65536,
                // 65536 and 18928 bytes.
                int toSend = Math.Min(BufferSize, _count - sent);
                var blockSw = Stopwatch.StartNew();

                await stream.WriteAsync(_content, _offset + sent, toSend, _cancellationToken).ConfigureAwait(false);
                sent += toSend;

                // Throttling (эмуляция ограниченной сетевой пропускной способности)
                if (_speedLimitBytesPerSec > 0 && toSend > 0)
                {
                    // Pacing is per piece and uses blockSw, which times only this piece's write.
                    // With a 1048576 B/s limit, a 65536-byte piece should take 0.0625 s, so if the
                    // write took 0.02 s the loop waits about 42 ms, truncated to whole
                    // milliseconds.
                    double expectedSeconds = (double)toSend / _speedLimitBytesPerSec;
                    double actualSeconds = blockSw.Elapsed.TotalSeconds;
                    if (actualSeconds < expectedSeconds)
                    {
                        int delayMs = (int)((expectedSeconds - actualSeconds) * 1000.0);
                        if (delayMs > 0)
                        {
                            await Task.Delay(delayMs, _cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                // Оповещение о прогрессе не чаще чем раз в 50 мс для оптимизации кадров UI
                long currentMs = sw.ElapsedMilliseconds;
                // The callback gets the cumulative count, not the size of the piece. The final
                // piece always reports so listeners see the full total. With a count of 0 the loop
                // never runs and no progress is reported.
                if (currentMs - lastReportMs >= 50 || sent == _count)
                {
                    lastReportMs = currentMs;
                    _onProgress?.Invoke(sent);
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Reports the slice length, not the array length.
            length = _count;
            return true;
        }
    }
}
