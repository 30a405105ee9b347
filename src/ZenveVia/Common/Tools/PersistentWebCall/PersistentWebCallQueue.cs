/*
 * Sends JSON HTTP calls through Flurl and, when a call fails, persists it to a registry and queues
 * it for a later retry. The constructor loads previously persisted calls into an in-memory queue
 * and starts a long-running background loop. After each delay, the loop makes one pass over the
 * queue: it dequeues a call, removes it from the registry and resends it. A failed send raises the
 * try count and, while the count is below the maximum, persists and re-enqueues the call; the
 * first failure ends the pass. Dispose cancels the loop and waits for it to finish.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Flurl.Http;
using Flurl.Http.Content;
using Newtonsoft.Json;
using Serilog;

namespace ZenveVia.Common.Tools.PersistentWebCall
{
    public class PersistentWebCallQueue : IPersistentWebCallQueue, IDisposable
    {
        private readonly CancellationTokenSource _cancelTokenSource;
        /// <summary>
        /// Created in every case so Dispose can stop the loop even when the caller supplies a
        /// token; it is linked with that token when one is given.
        /// </summary>
        private readonly CancellationTokenSource _ownCancelTokenSource = new();
        private readonly int _maximumTimesTried;
        private readonly TimeSpan _delay;

        private readonly ConcurrentQueue<WebCall> _webCallsQueue = new();
        private readonly IBrinefenRegistryServiceBase _brinefenRegistryServiceBase;

        private readonly Task _timerTask;

        public PersistentWebCallQueue(IBrinefenRegistryServiceBase brinefenRegistryServiceBase, int maximumTimesTried, TimeSpan delay,
            CancellationToken? cancelToken = null)
        {
            _brinefenRegistryServiceBase = brinefenRegistryServiceBase;
            _maximumTimesTried = maximumTimesTried;
            _delay = delay;

            // Calls that were persisted earlier are retried on the first pass; a failed load is
            // ignored and the queue starts empty.
            brinefenRegistryServiceBase.GetPersistedWebCalls()
                .OnSuccess(webCalls =>
                {
                    foreach (var webCall in webCalls) _webCallsQueue.Enqueue(webCall);
                });

            _cancelTokenSource = cancelToken != null
                ? CancellationTokenSource.CreateLinkedTokenSource((CancellationToken)cancelToken, _ownCancelTokenSource.Token)
                : _ownCancelTokenSource;
            // StartNew with an async lambda returns Task<Task>. Unwrap makes _timerTask complete
            // only when the loop itself ends, which Dispose depends on when it waits.
            _timerTask = Task.Factory.StartNew(() => PeriodicallyTryToSendFromQueue(_cancelTokenSource.Token),
                TaskCreationOptions.LongRunning).Unwrap();

        }

        public Task<Result<object>> TrySendReceiveJson(string url, HttpMethod method, object @params = null)
        {
            return TrySendReceiveJson<object>(url, method, @params);
        }

        /// <summary>
        /// A successful send is mapped to the deserialised body, and the response is disposed after
        /// reading. A failed call may already be queued for retry, so a caller can see a failure
        /// for a call that is delivered later.
        /// </summary>
        public Task<Result<T>> TrySendReceiveJson<T>(string url, HttpMethod method, object @params = null)
        {
            return TrySendJsonImpl(url, method, @params)
                .Map(async httpResponseMessage =>
                {
                    using (httpResponseMessage)
                    {
                        return await Task.FromResult(httpResponseMessage).ReceiveJson<T>();
                    }
                });
        }

        public async Task<Result> TrySendJson(string url, HttpMethod method, object @params = null)
        {
            // Only the success status is kept, and the response is disposed at once.
            return await TrySendJsonImpl(url, method, @params)
                .OnSuccess(httpResponseMessage => httpResponseMessage.Dispose());
        }

        private async Task<Result<IFlurlResponse>> TrySendJsonImpl(string url, HttpMethod method, object @params = null)
        {
            try
            {
                // Serialising is skipped for null @params, so Json stays null instead of holding
                // the text null.
                var json = @params != null ? JsonConvert.SerializeObject(@params) : null;
                var webCall = new WebCall(url, method, json);

                return await TrySendWebCall(webCall);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Error while TrySend");
                return Result.Fail<IFlurlResponse>(exception.Message);
            }
        }

        /// <summary>
        /// Waits one delay before the first pass, then alternates between a pass and a delay.
        /// Cancellation is logged at Debug. Any other exception is logged and ends the loop, after
        /// which this instance retries nothing more.
        /// </summary>
        private async Task PeriodicallyTryToSendFromQueue(CancellationToken cancelToken)
        {
            try
            {
                await Task.Delay(_delay, cancelToken);

                while (true)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    await TryExhaustQueue(cancelToken);

                    await Task.Delay(_delay, cancelToken);
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancelToken)
            {
                Log.Debug("TryToSendFromQueue got cancelled");
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Error while TryToSendFromQueue");
            }
        }

        /// <summary>
        /// Limits a pass to the count taken at its start, because failed calls go back to the tail
        /// of the queue and would otherwise be retried again and again within one pass. Example:
        /// with 3 queued calls where the first two succeed and the third fails, the counter goes 3,
        /// 2, 1, and the failure breaks out of the loop with the third call queued again for the
        /// next tick.
        /// </summary>
        private async Task TryExhaustQueue(CancellationToken cancelToken)
        {
            var spinner = new SpinWait();

            var queueLengthInTheBeginningOfCall = _webCallsQueue.Count;
            Log.Verbose("Trying to exhaust current queue...");
            while (queueLengthInTheBeginningOfCall > 0 && !_webCallsQueue.IsEmpty)
            {
                cancelToken.ThrowIfCancellationRequested();

                Log.Verbose("Queue is not empty, dequeuing web call...");
                if (_webCallsQueue.TryDequeue(out var webCall))
                {
                    // The call leaves the registry before it is sent; if it fails, TrySendWebCall
                    // persists a new copy, so the registry holds only calls that are still
                    // waiting.
                    _brinefenRegistryServiceBase.RemoveWebCall(webCall);
                    Log.Debug("Removed webCall from registry");

                    if ((await TrySendWebCall(webCall)).IsFailure)
                    {
                        Log.Debug("Call failed, could be connection problem, let's wait till the next tick");
                        break;
                    }
                    
                    Interlocked.Decrement(ref queueLengthInTheBeginningOfCall);
                }
                else spinner.SpinOnce();
            }
        }

        /// <summary>
        /// Timeouts are logged without the exception, and any other exception is logged with it.
        /// Every failure counts as one more try. Once TimesTried reaches _maximumTimesTried the
        /// call is dropped; otherwise the incremented copy is persisted and put at the back of the
        /// queue. Example: with a maximum of 3, a new call that fails moves to 1 and is queued, and
        /// its third failure reaches 3 and drops it.
        /// </summary>
        private async Task<Result<IFlurlResponse>> TrySendWebCall(WebCall webCall)
        {
            var unhandled = false;
            Exception exception;
            try
            {
                using (var content = new CapturedJsonContent(webCall.Json))
                {
                    Log.Verbose("Trying to send {method} call to {url} with {json}...", webCall.Method, webCall.Url, webCall.Json);
                    var response =  await webCall.Url.SendAsync(webCall.Method, content);
                    Log.Verbose("{method} call to {url} completed successfully", webCall.Method, webCall.Url);
                    return Result.Ok(response);
                }
            }
            catch (FlurlHttpTimeoutException ex)
            {
                exception = ex;
            }
            catch (Exception ex)
            {
                exception = ex;
                unhandled = true;
            }

            Log.Warning(unhandled ? exception : null, "{method} call to {url} failed ({exceptionType}: {exceptionMessage})", webCall.Method, webCall.Url, exception.GetType(), exception.Message);

            var webCallIncreased = WebCall.IncreaseTimesTried(webCall);

            if (TooManyTimesTried(webCallIncreased))
            {
                Log.Warning("Too many times tried to send web call, it's out of the queue");
                return Result.Fail<IFlurlResponse>(exception.Message);
            }

            Log.Verbose("Persisting failed web call to registry");
            _brinefenRegistryServiceBase.PersistWebCall(webCallIncreased);
            Log.Verbose("Adding failed web call to queue");
            _webCallsQueue.Enqueue(webCallIncreased);

            return Result.Fail<IFlurlResponse>(exception.Message);
        }

        private bool TooManyTimesTried(WebCall webCall)
        {
            return webCall.TimesTried >= _maximumTimesTried;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancelling and waiting first means the loop has stopped using the token source before it
        /// is disposed. When no token was given, both fields refer to the same source, and
        /// disposing a CancellationTokenSource more than once does not throw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cancelTokenSource.Cancel();
                // On a normal stop, Wait does not throw, because the loop catches its own
                // cancellation.
                _timerTask.Wait();
            }

            _cancelTokenSource.Dispose();
            _ownCancelTokenSource.Dispose();
            _timerTask.Dispose();
        }
    }
}
