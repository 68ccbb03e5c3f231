// Stand-in for the maker's communication library (Ixbelio.CommAsync): the common base of the
// line streams. Written from its callers in this repository.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// A link to one unit that carries ASCII lines ending in CR LF and raw byte frames. Received
    /// bytes are kept in an input buffer; a read that gets nothing within Timeout throws
    /// TimeoutException.
    /// </summary>
    public abstract class LineStream : IDisposable
    {
        private readonly List<byte> _input = new List<byte>();

        protected LineStream()
        {
            this.Retries = 3;
            this.Timeout = 1000;
        }

        /// <summary>
        /// How many times RepeatAsync tries again after a timeout.
        /// </summary>
        public int Retries { get; set; }

        /// <summary>
        /// Read timeout in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        public abstract bool IsOpen { get; }

        public abstract Task ConnectAsync();

        public virtual async Task ReconnectAsync()
        {
            this.Close();
            await this.ConnectAsync();
        }

        /// <summary>
        /// Sends one chunk of bytes: one datagram over UDP.
        /// </summary>
        protected abstract Task SendAsync(byte[] buffer, int offset, int count);

        /// <summary>
        /// Waits for the next chunk of received bytes; throws TimeoutException after timeout ms.
        /// </summary>
        protected abstract Task<byte[]> ReceiveAsync(int timeout);

        protected abstract void Close();

        public async Task SendLineAsync(string line, bool discardInput)
        {
            if (discardInput)
            {
                await this.DiscardInBufferAsync();
            }
            var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            await this.SendAsync(bytes, 0, bytes.Length);
        }

        public async Task<string> ReadLineAsync()
        {
            while (true)
            {
                var end = this.IndexOfLineEnd();
                if (end >= 0)
                {
                    var line = Encoding.ASCII.GetString(_input.GetRange(0, end).ToArray());
                    _input.RemoveRange(0, end + 2);
                    return line;
                }
                _input.AddRange(await this.ReceiveAsync(this.Timeout));
            }
        }

        /// <summary>
        /// Sends a command line after discarding stale input, and returns the reply line.
        /// </summary>
        public async Task<string> QueryAsync(string line)
        {
            await this.SendLineAsync(line, true);
            return await this.ReadLineAsync();
        }

        public async Task DiscardInBufferAsync()
        {
            _input.Clear();
            try
            {
                while (true)
                {
                    _input.AddRange(await this.ReceiveAsync(0));
                    _input.Clear();
                }
            }
            catch (TimeoutException)
            {
            }
        }

        public async Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            while (_input.Count < count)
            {
                _input.AddRange(await this.ReceiveAsync(this.Timeout));
            }
            _input.CopyTo(0, buffer, offset, count);
            _input.RemoveRange(0, count);
            return count;
        }

        public Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            return this.SendAsync(buffer, offset, count);
        }

        /// <summary>
        /// Runs the action, and again after each timeout up to Retries more times; the last
        /// timeout is thrown.
        /// </summary>
        public async Task<T> RepeatAsync<T>(Func<Task<T>> action)
        {
            for (var attempt = 0; ; ++attempt)
            {
                try
                {
                    return await action();
                }
                catch (TimeoutException)
                {
                    if (attempt >= this.Retries)
                    {
                        throw;
                    }
                }
            }
        }

        public Task RepeatAsync(Func<Task> action)
        {
            return this.RepeatAsync(async () => { await action(); return true; });
        }

        public void Dispose()
        {
            this.Close();
            GC.SuppressFinalize(this);
        }

        private int IndexOfLineEnd()
        {
            for (var i = 0; i + 1 < _input.Count; ++i)
            {
                if (_input[i] == '\r' && _input[i + 1] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
