/*
 * Request and response shapes exchanged with the license service. Every response derives from
 * ServiceResult, so clients can check HasError and ErrorMessage in the same way before reading the
 * typed payload.
 */
using System;
using System.Collections.Generic;

namespace Westwind.Licensing
{
    public class LicenseRequest
    {
        public string SerialNumber { get; set; }
        public string HostId { get; set; }

        public string ProductSku { get; set; }
        public string Version { get; set; }

        public string Name { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }

        public DateTime RegistrationDate { get; set; }
    }

    public class LicenseLookup
    {
        public string SerialNumber { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string ReferenceId { get; set; }

        public string ProductSku { get; set; }

        /// <summary>
        /// A public field rather than a property; Json.NET serializes public fields too, so it
        /// still goes into the lookup body.
        /// </summary>
        public LicenseLookupSortOrders SortOrder;
    }

    /// <summary>
    /// DateDescending is the zero value, so it applies when no order is set.
    /// </summary>
    public enum LicenseLookupSortOrders
    {
        DateDescending,          
        DateAscending        
    }

    public class LicenseRevokeRequest
    {
        public string SerialNumber { get; set; }
        public string Email { get; set; }
        public string ProductSku { get; set; }

        /// <summary>
        /// Set by LicenseAdminServiceClient.RevokeLicense when restoreLicense is true.
        /// </summary>
        public bool RestoreLicense { get; set; }
    }


    /// <summary>
    /// Basic service result that returns a simple result
    /// plus status information
    /// </summary>
    /// <typeparam name="T">Type of the result value</typeparam>
    public class ServiceResult<T> : ServiceResult
    {
        public T Result { get; set; }
    }

    /// <summary>
    /// There is no member for zero, so an unset LicenseTypes value matches neither name.
    /// </summary>
    public enum LicenseTypes
    {
        SingleUser = 1,
        MultiUser = 2
    }

    public class ServiceResult
    {
        public bool HasError { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// HasError follows the message, so SetError(null) or SetError("") also clears the error
        /// state.
        /// </summary>
        public void SetError(string errorMessage)
        {
            ErrorMessage = errorMessage;
            HasError = !string.IsNullOrEmpty(errorMessage);
        }
    }


    public class ValidateResult: ServiceResult
    {
        public bool IsValidated { get; set; }

        public string ProductSku { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Extends the validation result with the licensee name that LicenseServiceClient.Activate
    /// returns.
    /// </summary>
    public class ActivationResult: ValidateResult
    {
        public string LicenseeName { get; set; }
    }

    public class UnregisterResult : ServiceResult
    {
        public bool IsUnregistered { get; set; }
    }

    public class AuthenticationResult : ServiceResult
    {
        public string Token { get; set; }
    }

    public class LicenseResult : ServiceResult
    {
        public LicenseInfo License { get; set; }
    }
    public class LicenseListResult : ServiceResult
    {
        public List<LicenseInfo> Licenses { get; set; }
    }

}
