/*
 * Blocks the calling thread until an outbound HTTP probe succeeds or the optional controller asks
 * to stop, checking again every five seconds. WaitUntilInternetAvailable runs the loop and
 * IsInternetAvailable makes each probe through one shared HttpClient, so every wait reuses the
 * same client and its five-second timeout.
 */
using System;
using System.Net.Http;
using System.Threading;
using CommonAPI;
using LocalOprations.PstToO365;

namespace MOCommunicator
{
    public static class ConnectivityGuard
    {
        /// <summary>
        /// Shared by every probe; the five-second timeout limits how long one probe can block
        /// before the connection counts as offline.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5) // quick timeout
        };

        public static void WaitUntilInternetAvailable(LogGenerator logger, ExecutionController ctrl = null)
        {
            // Records whether the "lost" message was logged, so it appears once per outage and
            // "restored" is logged only after it.
            bool isPaused = false;

            while (true)
            {
                try
                {
                    // check pause/stop state
                    if (ctrl != null)
                    {
                        ctrl.CheckExecutionState();
                        if (ctrl.ShouldStop())
                        {
                            logger?.WriteLog("Job stopped. Exiting connectivity wait.");
                            break;
                        }
                    }

                    if (IsInternetAvailable(logger))
                    {
                        if (isPaused)
                            logger?.WriteLog("Internet restored. Resuming migration.");
                        break;
                    }

                    if (!isPaused)
                    {
                        isPaused = true;
                        logger?.WriteLog("Internet connection lost. Pausing migration...");
                    }

                    Thread.Sleep(5000); // wait before retry
                }
                catch (Exception ex)
                {
                    logger?.WriteLog($"[Exception] in ConnectivityGuard: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Checks local network adapters first, which needs no request. Only then does it send a
        /// GET, and only 204 No Content counts as online, so any other status, such as a 200 login
        /// page, counts as offline.
        /// </summary>
        private static bool IsInternetAvailable(LogGenerator logger)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                logger?.WriteLog("NetworkInterface not available.");
                return false;
            }

            try
            {
                var response = _httpClient.GetAsync("https://clients3.google.com/generate_204").GetAwaiter().GetResult();
                return response.StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Exception] in IsInternetAvailable: {ex.Message}");
                return false;
            }
        }
    }
}
