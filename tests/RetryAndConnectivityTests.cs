/*
 * Tests RetryHelper's retry rules for REST and EWS calls, and ConnectivityGuard's wait, using the
 * base class's Logger, Ctrl and Log. Answers fakes REST responses while m_calls counts attempts,
 * so each test can assert how often the call ran.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Microsoft.Exchange.WebServices.Data;
using MOCommunicator;
using RestSharp;
using Xunit;

namespace MOCommunicator.Tests
{
    public class RetryAndConnectivityTests : StandInTest
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the count starts at zero every time.
        /// </summary>
        private int m_calls;

        private Func<RestResponse> Answers(params HttpStatusCode[] statuses)
        {
            return () =>
            {
                // Calls past the end of the list repeat the last status. With 500 then OK, the
                // first call gets 500 and every later call gets OK.
                var status = statuses[Math.Min(m_calls++, statuses.Length - 1)];
                // The body names the status code so tests can match it against the error text.
                return new RestResponse { StatusCode = status, IsSuccessStatusCode = (int)status < 300, ResponseStatus = ResponseStatus.Completed, Content = "status " + (int)status };
            };
        }

        [Theory]
        [InlineData(HttpStatusCode.BadRequest)]
        [InlineData(HttpStatusCode.NotFound)]
        [InlineData(HttpStatusCode.Conflict)]
        public void ExecuteWithRetry_DoesNotRetryAnswersThatWillNotChange(HttpStatusCode status)
        {
            string error = string.Empty;
            // These client errors come back after a single attempt, with the response body copied
            // into error.
            RestResponse response = RetryHelper.ExecuteWithRetry(Answers(status), ref error, Logger, Ctrl, 3, 1);

            Assert.Equal(status, response.StatusCode);
            Assert.Equal(1, m_calls);
            Assert.Equal("status " + (int)status, error);
        }

        [Fact]
        public void ExecuteWithRetry_RetriesAServerErrorThenSucceeds()
        {
            string error = string.Empty;
            RestResponse response = RetryHelper.ExecuteWithRetry(Answers(HttpStatusCode.InternalServerError, HttpStatusCode.OK), ref error, Logger, Ctrl, 3, 1);

            Assert.True(response.IsSuccessful);
            Assert.Equal(2, m_calls);
            // error keeps the failed attempt's body even though the retry succeeded.
            Assert.Equal("status 500", error);
        }

        [Fact]
        public void ExecuteWithRetry_MakesNoAttemptOnceStopped()
        {
            string error = string.Empty;
            Ctrl.Stop();
            // Once stopped, null is returned before the delegate ever runs.
            Assert.Null(RetryHelper.ExecuteWithRetry(Answers(HttpStatusCode.OK), ref error, Logger, Ctrl, 3, 1));
            Assert.Equal(0, m_calls);
        }

        [Fact]
        public void ExecuteWithRetryEWS_RetriesFailuresButNotServerRefusals()
        {
            string error = string.Empty;
            // A ServiceResponseException is not retried: one attempt, the default 0 returned and
            // the message left in error.
            int refused = RetryHelper.ExecuteWithRetryEWS<int>(() => { m_calls++; throw new ServiceResponseException("refused"); }, ref error, Logger, Ctrl, 3, 1);
            Assert.Equal(0, refused);
            Assert.Equal(1, m_calls);
            Assert.Equal("refused", error);

            var attempts = new Queue<Action>(new Action[] { () => throw new TimeoutException("slow"), () => { } });
            // A TimeoutException is retried. The emptied queue proves the second, succeeding
            // action also ran.
            Assert.True(RetryHelper.ExecuteWithRetryEWS(() => attempts.Dequeue()(), ref error, Logger, Ctrl, 3, 1));
            Assert.Empty(attempts);
        }

        [Fact]
        public void WaitUntilInternetAvailable_ReturnsOnceTheProbeAnswers()
        {
            var watch = Stopwatch.StartNew();
            ConnectivityGuard.WaitUntilInternetAvailable(Logger, Ctrl);
            // Returning within five seconds without the lost-connection log means the first probe
            // succeeded.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
            Assert.DoesNotContain("Internet connection lost", Log);
        }

        [Fact]
        public void WaitUntilInternetAvailable_ReturnsAtOnceWhenStopped()
        {
            Ctrl.Stop();
            ConnectivityGuard.WaitUntilInternetAvailable(Logger, Ctrl);
            Assert.Contains("Job stopped. Exiting connectivity wait.", Log);
        }
    }
}
