/*
 * Sends the cache files that earlier runs left in the durable queue directory, on a background
 * task started by StartCleanUp. Each file is opened as a DiskStorage and drained with SendAll
 * through one shared BlockingRequestHandler. The file is deleted only when its store ends up
 * empty. Dispose requests a stop and blocks until the task ends.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalvaRo.Flush;
using JalvaRo.Request;
using JalvaRo.Utilities;

namespace JalvaRo.Storage
{
    /// <summary>
    /// Sends, in the background, the cache files that earlier runs left in the durable queue's
    /// directory, and deletes each once all of it is done with. A file that a live client holds
    /// open is skipped; one whose send fails stays for the next run.
    /// </summary>
    internal class DiskCleanUp : IDisposable
    {
        private readonly string _directory;
        private readonly IClientInternal _client;
        private readonly IStorageEncryption _encryption;
        private readonly IBatchFactory _batchFactory;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private Task _task;

        internal DiskCleanUp(string directory, IClientInternal client, IStorageEncryption encryption, IBatchFactory batchFactory)
        {
            _directory = directory;
            _client = client;
            _encryption = encryption;
            _batchFactory = batchFactory;
        }

        public void StartCleanUp()
        {
            // Nothing is cleaned until this is called. The stored task lets Dispose wait for it.
            _task = Task.Run(() => CleanUp());
        }

        private void CleanUp()
        {
            // One request handler and one network performer serve every file, and both are
            // disposed when the loop ends or returns early.
            using (var requestHandler = new BlockingRequestHandler(_client, _client.Config.Timeout))
            {
                foreach (var path in Directory.GetFiles(_directory, "landaro_cache_*"))
                {
                    // This is checked only between files, so a stop request or a disabled client
                    // takes effect after the current file has finished.
                    if (_cancel.IsCancellationRequested || !_client.Enabled)
                    {
                        return;
                    }
                    try
                    {
                        bool done;
                        // An IOException thrown while opening or using the file, such as when
                        // another client holds it open, sends the file to the IOException branch
                        // below and leaves it for a later run.
                        using (var store = new DiskStorage(_client.Config.QueueLimit, path, _encryption))
                        {
                            AsyncIntervalFlushHandler.SendAll(store, _batchFactory, requestHandler);
                            // SendAll stops at the first batch that must stay queued. The
                            // remaining actions keep the file alive, so it is not deleted.
                            done = store.Count == 0;
                        }
                        if (done)
                        {
                            File.Delete(path);
                        }
                    }
                    catch (IOException)
                    {
                        Logger.Debug("Cache file in use, left for later: " + path);
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Cleaning up cache file {path} failed: {e.Message}");
                    }
                }
            }
        }

        public void Dispose()
        {
            _cancel.Cancel();
            // If StartCleanUp was never called, _task is null and nothing is waited for. Otherwise
            // this blocks until the current file has been handled.
            _task?.Wait();
        }
    }
}
