/*
 * Wraps a network call in a loop of at most maxRetries attempts. Before each attempt, IsStopped
 * blocks while the ExecutionController is paused and ends the loop once it is stopped. A failed
 * attempt records its reason in error. Between attempts, Wait waits for connectivity and then
 * sleeps, but never after the last attempt. The delay grows with the attempt number: with the
 * defaults, 10 s after the first and 20 s after the second. The Graph form returns the last
 * RestResponse. The EWS forms return the action's value, or default(T), with false for the Action
 * overload.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using CommonAPI;
using LocalOprations.PstToO365;
using Microsoft.Exchange.WebServices.Data;
using RestSharp;

namespace MOCommunicator
{
    /// <summary>
    /// Runs a Graph or EWS call up to maxRetries times. A failed attempt's reason goes into error
    /// and stays there even when a later attempt succeeds; callers clear it. Answers that will not
    /// change on retry are handed back at once.
    /// </summary>
    public static class RetryHelper
    {
        /// <summary>
        /// Returns the first successful response, or else the last one received. That is null when
        /// every attempt threw or the job was stopped before the first call.
        /// </summary>
        public static RestResponse ExecuteWithRetry(Func<RestResponse> action, ref string error, LogGenerator logger, ExecutionController ctrl, int maxRetries = 3, int baseDelayMs = 10000)
        {
            RestResponse response = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                if (IsStopped(ctrl, logger))
                    break;

                int delayMs = baseDelayMs * attempt;
                try
                {
                    response = action();
                    if (response != null && response.IsSuccessful)
                        return response;

                    // The response body is preferred because Graph puts its error JSON there.
                    // ErrorMessage covers transport failures that have no body.
                    error = response == null ? "No response."
                        : !string.IsNullOrEmpty(response.Content) ? response.Content
                        : response.ErrorMessage;
                    logger?.WriteLog($"[WARN] Attempt {attempt}/{maxRetries} failed. Status={response?.StatusCode}, Error={error}");

                    // 400, 403, 404 and 409 describe the request itself, so they are returned
                    // after one attempt with error already set.
                    if (response != null && (response.StatusCode == HttpStatusCode.BadRequest ||
                                             response.StatusCode == HttpStatusCode.Forbidden ||
                                             response.StatusCode == HttpStatusCode.NotFound ||
                                             response.StatusCode == HttpStatusCode.Conflict))
                        return response;

                    // A throttled answer waits as long as the server asks, when it says.
                    var retryAfter = response?.Headers?.FirstOrDefault(h => string.Equals(h.Name, "Retry-After", StringComparison.OrdinalIgnoreCase));
                    // Only a Retry-After given in whole seconds is used. A "30" on attempt 2 waits
                    // 30000 ms instead of 20000, and an HTTP-date value fails to parse and keeps
                    // the linear delay.
                    if (response?.StatusCode == HttpStatusCode.TooManyRequests && int.TryParse(retryAfter?.Value?.ToString(), out int seconds))
                        delayMs = seconds * 1000;
                }
                catch (Exception ex)
                {
                    // After a throw, response keeps the previous attempt's value, which is what
                    // gets returned if no later attempt succeeds.
                    error = ex.Message;
                    logger?.WriteLog($"[EXCEPTION] Attempt {attempt}/{maxRetries} failed. Error={ex.Message}");
                }

                Wait(attempt, maxRetries, delayMs, logger, ctrl);
            }

            return response;
        }

        /// <summary>
        /// The EWS form: default(T) when no attempt succeeded. The server's own refusal
        /// (ServiceResponseException) is not retried.
        /// </summary>
        public static T ExecuteWithRetryEWS<T>(Func<T> action, ref string error, LogGenerator logger, ExecutionController ctrl, int maxRetries = 3, int delayMs = 10000)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                if (IsStopped(ctrl, logger))
                    break;

                try
                {
                    return action();
                }
                catch (ServiceResponseException ex)
                {
                    error = ex.Message;
                    logger?.WriteLog($"[ERROR] EWS attempt {attempt}/{maxRetries} refused. Error={ex.Message}");
                    // Ends the loop at once with default(T) and the server's message in error.
                    return default(T);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    logger?.WriteLog($"[EXCEPTION] EWS attempt {attempt}/{maxRetries} failed. Error={ex.Message}");
                }

                // The delay grows the same way as in the Graph form: delayMs times the attempt
                // number.
                Wait(attempt, maxRetries, delayMs * attempt, logger, ctrl);
            }

            return default(T);
        }

        public static bool ExecuteWithRetryEWS(Action action, ref string error, LogGenerator logger, ExecutionController ctrl, int maxRetries = 3, int delayMs = 10000)
        {
            // Success becomes true. A refusal, exhausted attempts or a stop give default(bool),
            // which is false.
            return ExecuteWithRetryEWS(() => { action(); return true; }, ref error, logger, ctrl, maxRetries, delayMs);
        }

        private static bool IsStopped(ExecutionController ctrl, LogGenerator logger)
        {
            // Blocks here while paused, so a Stop issued during a pause is seen as soon as it
            // releases the wait.
            ctrl?.CheckExecutionState();
            if (ctrl != null && ctrl.ShouldStop())
            {
                logger?.WriteLog("Job stopped. No further attempts.");
                return true;
            }
            return false;
        }

        private static void Wait(int attempt, int maxRetries, int delayMs, LogGenerator logger, ExecutionController ctrl)
        {
            // Sleeping after the final attempt would only delay the failure being returned.
            if (attempt >= maxRetries)
                return;
            ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);
            logger?.WriteLog($"[INFO] Retrying in {delayMs} ms.");
            Thread.Sleep(delayMs);
        }
    }
}
