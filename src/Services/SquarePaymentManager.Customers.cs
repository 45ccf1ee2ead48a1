/*
 * Retrieves a Square customer by id with a client built from the given plugin settings, and wraps
 * the result or an error message in a PaymentResponse. A null response, errors in the response
 * body and thrown exceptions all end in one catch block. There each one is logged against the
 * current store customer and turned into a readable message.
 */
using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Newtonsoft.Json;
using Square;
using Square.Exceptions;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Loader;
using System.Security.Claims;
using System.Threading.Tasks;
using Customer = Square.Models.Customer;
using Payment = Square.Models.Payment;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Services
{
    public partial class SquarePaymentManager
    {
        public async Task<PaymentResponse<Customer>> GetCustomerInfoAsync(string customerId, SquarePaymentFlowSettings squarePaymentSettings)
        {
            var squareClient = CreateSquareClient(squarePaymentSettings);
            try
            {
                var response = await squareClient.CustomersApi.RetrieveCustomerAsync(customerId);
                if (response == null)
                {
                    throw new NopException("response is null");
                }
                // A null Errors collection counts as no errors.
                if (response.Errors?.Any() ?? false)
                {
                    var errorMessage = string.Join(",", response.Errors.Select(error => error.ToString()));
                    throw new NopException("Error in get customer: " + errorMessage);
                }
                return new PaymentResponse<Customer>
                {
                    ResponseValue = response.Customer
                };

            }
            catch (Exception ex)
            {
                // Failures come back through Error and leave ResponseValue unset, so callers must
                // check Error first.
                return new PaymentResponse<Customer>
                {
                    Error = await LogExceptionAsync(ex)
                };
            }
        }
        async Task<string> LogExceptionAsync(Exception exception)
        {
            var error = exception.Message;

            // The log is written before the message is replaced, so it keeps the exception's own
            // message and stack.
            await _logger.ErrorAsync($"Square Payment error: {error}.", exception, await _workContext.GetCurrentCustomerAsync());

            if (exception is ApiException apiException)
            {
                // Square error details are joined by spaces, so details "A" and "B" give "A B".
                // With no errors, exception.Message is kept.
                if (apiException?.Errors?.Any() ?? false)
                    error = string.Join(" ", apiException.Errors.Select(error => error.Detail));
            }

            return error;
        }
    }
}
