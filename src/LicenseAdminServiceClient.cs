/*
 * Wraps the license service's admin HTTP API. Each call builds request settings through
 * CreateHttpRequestSettings, sends them with HttpUtils.JsonRequest and unwraps a ServiceResult
 * subtype. Authenticate stores the returned token in Token, and every request built afterwards
 * carries it as a bearer Authorization header, so Authenticate has to succeed before the create,
 * reissue and revoke calls are made. Failures do not throw to the caller: a request exception, a
 * null response or a result with HasError set each end in a null or false return and text added to
 * ErrorMessage.
 */
using System;
using System.Collections.Generic;
using Westwind.Utilities;

namespace Westwind.Licensing
{

    public class LicenseAdminServiceClient
    {
        /// <summary>
        /// Root address of the service; endpoint paths that begin with "/api/..." are appended to
        /// it by plain concatenation.
        /// </summary>
        public string ServerUrl { get; set; }
        public string Proxy { get; set; }
        /// <summary>
        /// Set by a successful Authenticate and read each time request settings are built; a token
        /// that is null or empty means no Authorization header is sent.
        /// </summary>
        public string Token { get; set; }


        public LicenseAdminServiceClient(string serverUrl)
        {
            this.ServerUrl = serverUrl;
        }


        /// <summary>
        /// Authenticates with the web service and returns a JWT token
        /// </summary>
        public string Authenticate(string username, string password)
        {
            // An anonymous object used as the request Content, so the credentials go out as a JSON
            // body with lower-case property names.
            var req = new
            {
                username = username,
                password = password
            };
            var httpRequest = CreateHttpRequestSettings(ServerUrl + "/api/authenticate", req);

            AuthenticationResult state = null;
            try
            {
                state = HttpUtils.JsonRequest<AuthenticationResult>(httpRequest);
            }
            catch (Exception ex)
            {
                SetError("Authentication request failed: " + ex.Message);
                return null;
            }

            if (state == null)
            {
                SetError("Authentication request failed - no result returned.");
                return null;
            }
            if (state.HasError)
            {
                SetError(state.ErrorMessage);
                return null;
            }

            // Keeping the token here is what lets every later request authenticate, because
            // CreateHttpRequestSettings reads it each time.
            this.Token = state.Token;

            return state.Token;
        }


        public LicenseInfo GetLicense(string serial)
        {
            // The serial is appended to the path as given, and this GET request has no body.
            var httpRequest = CreateHttpRequestSettings(ServerUrl + "/api/admin/license/" + serial, null, "GET");
                        
            LicenseResult state = null;
            try
            {
                state = HttpUtils.JsonRequest<LicenseResult>(httpRequest);
            }
            catch (Exception ex)
            {
                SetError("License lookup failed: " + ex.Message);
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

            return state.License;
        }



        public List<LicenseInfo> GetLicenses(LicenseLookup lookup)
        {
            // The lookup's fields serve as filter criteria in the POST body; a failed or empty
            // lookup returns null and never an empty list.
            var httpRequest = CreateHttpRequestSettings(ServerUrl + "/api/admin/license/lookup", lookup);

            LicenseListResult state = null;
            try
            {
                state = HttpUtils.JsonRequest<LicenseListResult>(httpRequest);
            }
            catch (Exception ex)
            {
                SetError("License lookup failed: " + ex.Message);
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

            return state.Licenses;
        }


        public LicenseInfo CreateLicense(LicenseInfo license, int timeoutMs = 300000)
        {
            if (string.IsNullOrEmpty(Token))
            {
                SetError("Please authenticate first before creating a license.");
            }

            var httpRequest = CreateHttpRequestSettings(ServerUrl + "/api/admin/license", license);

            LicenseResult state = null;
            try
            {
                state = HttpUtils.JsonRequest<LicenseResult>(httpRequest);
            }
            catch (Exception ex)
            {
                SetError("License creation failed: " + ex.Message);
                return null;
            }

            if (state == null)
            {
                SetError("License creation failed - no license returned.");
                return null;
            }
            if (state.HasError)
            {
                SetError(state.ErrorMessage);
                return null;
            }

            return state.License;
        }

        public LicenseInfo ReissueLicense(LicenseInfo license)
        {
            if (string.IsNullOrEmpty(Token))
            {
                SetError("Please authenticate first before creating a license.");
            }

            var httpRequest = CreateHttpRequestSettings(ServerUrl + "/api/admin/license/reissue", license);

            LicenseResult state = null;
            try
            {
                state = HttpUtils.JsonRequest<LicenseResult>(httpRequest);
            }
            catch (Exception ex)
            {
                SetError("License creation failed: " + ex.Message);
                return null;
            }

            if (state == null)
            {
                SetError("License creation failed - no license returned.");
                return null;
            }
            if (state.HasError)
            {
                SetError(state.ErrorMessage);
                return null;
            }

            return state.License;
        }
        public bool RevokeLicense(LicenseRevokeRequest license, bool restoreLicense = false)
        {
            if (string.IsNullOrEmpty(Token))
            {
                SetError("Please authenticate first before creating a license.");
            }

            // The settings default to POST, so the verb is switched to PUT below once they are
            // built.
            var httpRequest = CreateHttpRequestSettings(ServerUrl + "/api/admin/license/revoke", license);
            if (restoreLicense)
            {
                // Content holds the same object, so setting the flag here still puts it in the
                // body that is sent.
                license.RestoreLicense = true;
            }
            httpRequest.HttpVerb = "PUT";

            ServiceResult<bool> state = null;
            try
            {
                state = HttpUtils.JsonRequest<ServiceResult<bool>>(httpRequest);
            }
            catch (Exception ex)
            {
                SetError("License revocation failed: " + ex.Message);
                return false;
            }

            if (state == null)
            {
                SetError("License recocation failed - no license returned.");
                return false;
            }
            if (state.HasError)
            {
                SetError(state.ErrorMessage);
                return false;
            }

            // Returns the service's own boolean; false also comes back from every failure path
            // above, so ErrorMessage is what tells the two apart.
            return state.Result;
        }




        public string ErrorMessage { get; set; }

        protected void SetError()
        {
            SetError("CLEAR");
        }

        /// <summary>
        /// Messages are appended, not replaced, so two failures with no clear in between come out
        /// as one joined string; null or the literal "CLEAR" empties the text instead.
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

        /// <summary>
        /// Unlike the string overload, this replaces the message; with checkInner it reports the
        /// innermost exception found by GetBaseException.
        /// </summary>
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
            var settings = new HttpRequestSettings()
            {
                Url = url,
                HttpVerb = verb,
                Content = content,
                DontThrowOnErrorStatusCodes = true
            };

            // The bearer header is added only while a token is held, so requests sent before
            // Authenticate carry no credentials.
            if (!string.IsNullOrEmpty(Token))
            {
                settings.Headers.Add("Authorization", "Bearer " + Token);
            }

            return settings;
        }
    }



}
