/*
 * Client for the public license endpoints that validate or activate a serial for a host. Each call
 * sends the serial in an x-serial header plus a token from LicenseHelpers.CreateToken, which binds
 * the serial to the host id, then unwraps the service's result. A request exception, a null
 * response or HasError each give false or null, with the reason in ErrorMessage.
 */
using System;
using Westwind.Utilities;

namespace Westwind.Licensing
{
    public class LicenseServiceClient
    {
        /// <summary>
        /// Service end point of the license service. This is the root endpoint.
        /// So like http://localhost/licenseservice/
        /// </summary>
        public string ServerUrl { get; set; }

        public string Proxy { get; set; }

        public LicenseServiceClient(string serverUrl)
        {
            this.ServerUrl = serverUrl;
        }

        public bool Validate(string serial, string hostId = null)
        {
            // Only null is replaced here; an empty host id is replaced with the machine name
            // inside CreateToken.
            if (hostId == null)
                hostId = Environment.MachineName;

            if (string.IsNullOrEmpty(serial))
            {
                SetError("Missing serial number.");
                return false;
            }

            var httpRequest = CreateHttpRequestSettings(ServerUrl + "/api/license/validate/", null, "GET");
            // The header carries the trimmed serial, while the token below is built from the
            // serial exactly as passed.
            httpRequest.Headers.Add("x-serial", serial?.Trim());

            var token = LicenseHelpers.CreateToken(serial, hostId);
            httpRequest.Headers.Add("Authentication", "Bearer " + token);


            ValidateResult state = null;
            try
            {
                state = HttpUtils.JsonRequest<ValidateResult>(httpRequest);
            }
            catch (Exception ex)
            {
                SetError("License validation failed: " + ex.Message);
                return false;
            }

            if (state == null)
            {
                SetError("No matching license found.");
                return false;
            }
            if (state.HasError)
            {
                SetError(state.ErrorMessage);
                return false;
            }

            // Success means the service replied and reported no error; no other field of the
            // result is checked.
            return true;
        }


        public string Activate(string serial, string email, string hostId = null)
        {
            if (hostId == null)
                hostId = Environment.MachineName;

            var httpRequest = CreateHttpRequestSettings(ServerUrl + "/api/license/validate/", null, "GET");
            httpRequest.Headers.Add("x-serial", serial?.Trim());
            // Email is lower-cased and trimmed before sending, so differences in case or
            // surrounding spaces do not matter.
            httpRequest.Headers.Add("x-email", email?.ToLower()?.Trim());

            var token = LicenseHelpers.CreateToken(serial, hostId);
            httpRequest.Headers.Add("Authentication", "Bearer " + token);

            ActivationResult state = null;
            try
            {
                state = HttpUtils.JsonRequest<ActivationResult>(httpRequest);
            }
            catch (Exception ex)
            {
                SetError("License validation failed: " + ex.Message);
                return null;
            }

            if (state == null)
            {
                SetError("No matching license found.");
                return null;
            }
            if (state.HasError)
            {
                SetError(state.ErrorMessage);
                return null;
            }

            // On success, the licensee name from the response is returned.
            return state.LicenseeName;
        }



        public string ErrorMessage { get; set; }

        protected void SetError()
        {
            SetError("CLEAR");
        }

        /// <summary>
        /// Appends to the current message; null or "CLEAR" resets it to an empty string.
        /// </summary>
        protected void SetError(string message)
        {
            if (message == null || message == "CLEAR")
            {
                ErrorMessage = string.Empty;
                return;
            }

            ErrorMessage += message;
        }

        protected void SetError(Exception ex, bool checkInner = false)
        {
            if (ex == null)
            {
                ErrorMessage = string.Empty;
                return;
            }

            Exception e = ex;
            if (checkInner)
                e = ex.GetBaseException();

            ErrorMessage = e.Message;
        }


        private HttpRequestSettings CreateHttpRequestSettings(string url, object content = null, string verb = "POST")
        {
            // Unlike the admin client, this adds no Authorization header; the callers above add
            // their own token headers.
            return new HttpRequestSettings()
            {
                Url = url,
                HttpVerb = verb,
                Content = content,
                DontThrowOnErrorStatusCodes = true
            };
        }
    }
}
