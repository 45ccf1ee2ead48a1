/*
 * Checks Square credentials and converts nopCommerce addresses into Square address models.
 * ValidateCredentialsAsync asks Square for the merchant's locations and keeps only the usable
 * ones. It reports failure through an empty list and a message instead of throwing.
 * GetAddressAsync builds a Square Address from a stored address. It resolves the country and state
 * ids through small lookup helpers, and each helper treats a null or zero id as "no record"
 * without querying the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core.Domain.Common;
using Nop.Services.Logging;
using Nop.Core.Domain.Customers;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Services;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;
using Nop.Core;
using Newtonsoft.Json;
using Square;
using Square.Exceptions;
using System.Net.Http;
using System.Net.Http.Headers;
using Address = Square.Models.Address;
using Square.Models;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Services
{
    /// <summary>
    /// Represents the payment manager.
    /// </summary>
    public partial class SquarePaymentManager
    {
        /// <summary>
        /// Validate the credentials.
        /// </summary>
        /// <param name="squarePaymentSettings">The square payment settings.</param>
        /// <returns>Async task.</returns>
        public async Task<(IList<Location>, string)> ValidateCredentialsAsync(SquarePaymentFlowSettings squarePaymentSettings)
        {
            // Stays empty on success, so callers can tell success from failure by the message as
            // well as by the list.
            string message = "";

            // The NopExceptions thrown inside this block are caught by the general catch below, so
            // their text becomes the returned message.
            try
            {
                var listLocationsResponse = await CreateSquareClient(squarePaymentSettings).LocationsApi.ListLocationsAsync();
                if (listLocationsResponse is null)
                {
                    throw new NopException($"There were no response returned.");
                }

                // The Square response can carry errors without throwing. These are joined into one
                // message, such as "Payment Error: e1, e2".
                if (listLocationsResponse.Errors?.Any() is true)
                {
                    var errorMessage = string.Join(", ", listLocationsResponse.Errors.Select(error => { return error.ToString(); }));
                    throw new NopException($"Payment Error: {errorMessage}");
                }

                // A location counts only if its status, upper-cased, equals the
                // ActiveLocationStatus constant and its capabilities include the exact string
                // "CREDIT_CARD_PROCESSING". Null locations, statuses or capability lists are
                // filtered out rather than throwing.
                var activeLocations = listLocationsResponse.Locations?.Where(location => { return location?.Status?.ToUpper() is SquarePaymentDefaults.ActiveLocationStatus && location.Capabilities?.Contains("CREDIT_CARD_PROCESSING") is true; }).ToList();
                // A null Locations list and an empty filtered list both fail the same way, so a
                // successful return always holds at least one location.
                if (activeLocations is null || !activeLocations.Any())
                {
                    throw new NopException($"You do not have any active locations that are able to process credit cards.");
                }

                return (activeLocations, message);
            }
            catch (ApiException apiException)
            {
                // Square API failures are handled before the general catch so that the individual
                // error codes and details can be written out as well.
                message = apiException.Message;
                await _logger.ErrorAsync($"Error: {apiException.Message}", apiException, await _workContext.GetCurrentCustomerAsync());
                // The detailed breakdown is written only when debug info is enabled. The error log
                // above is written in every case.
                if (_showDebugInfo is true)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine($"Error on ValidateCredentials:{message}");
                    stringBuilder.AppendLine($"The following error(s) occurred:");
                    foreach (var error in apiException.Errors)
                    {
                        stringBuilder.AppendLine($"Code: {error.Code}, Message: {error.Detail}");
                    }
                    await LogMessageAsync(stringBuilder.ToString());
                }
            }
            catch (Exception exception)
            {
                message = exception.Message;
                await _logger.ErrorAsync($"Error: {exception.Message}", exception, await _workContext.GetCurrentCustomerAsync());
                if (_showDebugInfo is true)
                {
                    await LogMessageAsync($"Error on ValidateCredentials:{message}");
                }
            }

            // Reached only after an exception. An empty list together with the exception's message
            // is the failure result.
            return (new List<Location>(), message);
        }

        /// <summary>
        /// A null input gives null rather than an empty Address. The caller must handle a missing
        /// address.
        /// </summary>
        private async Task<Address> GetAddressAsync(Nop.Core.Domain.Common.Address nopAddress)
        {
            if (nopAddress is null)
            {
                return null;
            }

            var firstName = nopAddress.FirstName;
            var lastName = nopAddress.LastName;
            var zipCode = nopAddress.ZipPostalCode;
            // A missing or unknown country leaves the Square country as null instead of failing
            // the conversion.
            var countryCode = (await GetCountryByIdAsync(nopAddress.CountryId))?.TwoLetterIsoCode;
            var address1 = nopAddress.Address1;
            var address2 = nopAddress.Address2;
            var city = nopAddress.City;
            // The state's abbreviation is used for the first administrative district level.
            // Without a state, that field stays null.
            var state = (await GetStateProvinceByIdAsync(nopAddress.StateProvinceId))?.Abbreviation;

            // The Square fields with no nopCommerce counterpart (addressLine3, the sublocalities
            // and the lower district levels) are passed as null explicitly.
            return new Address(
                addressLine1: address1,
                addressLine2: address2,
                addressLine3: null,
                locality: city,
                sublocality: null,
                sublocality2: null,
                sublocality3: null,
                administrativeDistrictLevel1: state,
                administrativeDistrictLevel2: null,
                administrativeDistrictLevel3: null,
                postalCode: zipCode,
                country: countryCode,
                firstName: firstName,
                lastName: lastName
            );
        }

        /// <summary>
        /// Gets the country by the identifier.
        /// </summary>
        /// <param name="countryId">The country identifier.</param>
        /// <returns>Task containing the country.</returns>
        private async Task<Country> GetCountryByIdAsync(int? countryId)
        {
            // Zero is treated like null, so an unset id never reaches the country service.
            if (countryId is null || countryId == 0)
            {
                return null;
            }

            return await _countryService.GetCountryByIdAsync(countryId.Value);
        }

        /// <summary>
        /// Gets the state or province by the identifier.
        /// </summary>
        /// <param name="stateProvinceId">The state or province identifier.</param>
        /// <returns>Task containing the state or province.</returns>
        private async Task<StateProvince> GetStateProvinceByIdAsync(int? stateProvinceId)
        {
            // Same rule as the country lookup: a null or 0 id returns null without calling the
            // service.
            if (stateProvinceId is null || stateProvinceId == 0)
            {
                return null;
            }

            return await _stateProvinceService.GetStateProvinceByIdAsync(stateProvinceId.Value);
        }

        /// <summary>
        /// Gets the address by the identifier.
        /// </summary>
        /// <param name="addressId">The address identifier.</param>
        /// <returns>Task containing the address.</returns>
        private async Task<Nop.Core.Domain.Common.Address> GetAddressByIdAsync(int? addressId)
        {
            // A null or 0 id gives null. Other ids are passed to the address service, and its
            // result is returned unchanged.
            if (addressId is null || addressId == 0)
            {
                return null;
            }

            return await _addressService.GetAddressByIdAsync(addressId.Value);
        }
    }
}
