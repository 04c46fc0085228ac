/*
 * Reports whether a publisher requires email and phone verification for a customer, and whether
 * each requirement is met. Handle reads the publisher's customer permissions from the config hub.
 * It builds a ResultElement whose two VerificationInfo entries get the respective flags, then
 * checks only the channels whose flag is set. Each check first asks, through MediatR, whether the
 * customer confirmed the matching communication type. If not, email falls back to the customer's
 * non-deleted registration record, and phone falls back to whether a stored phone number and code
 * exist.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement.Contracts;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.PayrollManagement.Options;
using HasCustomerConfirmedCommunicationQuery = PublisherBackend.CustomerCommunications.Contracts.HasCustomerConfirmedCommunication.Query;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.GetCommunicationsVerificationsStatus;

public class QueryHandler : IRequestHandler<Query, ResultElement>
{
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;
    private readonly PublisherBackendDbContext _dbContext;
    private readonly ICustomerPhoneRetriever _customerPhoneRetriever;

    public QueryHandler(
        IConfigHubClient configHub,
        IMediator mediator,
        PublisherBackendDbContext dbContext,
        ICustomerPhoneRetriever customerPhoneRetriever)
    {
        _configHub = configHub;
        _mediator = mediator;
        _dbContext = dbContext;
        _customerPhoneRetriever = customerPhoneRetriever;
    }

    public async Task<ResultElement> Handle(Query request, CancellationToken cancellationToken)
    {
        var customerPermissions = await
            _configHub.GetValue<CustomerPermissionsConfig>(
                "payrollManagement.customerPermissions",
                request.PublisherId,
                false);

        // Each VerificationInfo is built from its config flag, so a channel whose flag is off
        // keeps whatever IsSatisfied the constructor leaves.
        var response = new ResultElement
        {
            Email = new VerificationInfo(customerPermissions.IsEmailVerificationRequired),
            Phone = new VerificationInfo(customerPermissions.UsePhoneVerification)
        };

        // The confirmation query and the registration fallback run only when email verification is
        // required.
        if (customerPermissions.IsEmailVerificationRequired)
        {
            var isEmailVerified = await _mediator.Send(
                new HasCustomerConfirmedCommunicationQuery(
                    request.PublisherId,
                    request.CustomerId,
                    CustomerCommunicationType.EmailVerification));

            // A confirmed email communication is enough, so the database is read only when
            // confirmation is missing.
            if (!isEmailVerified)
            {
                // Soft-deleted registrations are skipped, and only the first match for this
                // customer and publisher is read. When no row exists, the null from
                // FirstOrDefaultAsync becomes false through ?. and ??.
                isEmailVerified = (await _dbContext.CustomerRegistrations
                        .NotDeleted()
                        .FirstOrDefaultAsync(
                            x => x.CustomerId == request.CustomerId && x.PublisherId == request.PublisherId, cancellationToken))
                    ?.IsEmailVerified ?? false;
            }
            
            response.Email.IsSatisfied = isEmailVerified;
        }

        if (customerPermissions.UsePhoneVerification)
        {
            var isPhoneVerified = await _mediator.Send(
                new HasCustomerConfirmedCommunicationQuery(
                    request.PublisherId,
                    request.CustomerId,
                    CustomerCommunicationType.PhoneVerification));

            // The phone retriever is called only when no confirmed phone communication was found.
            if (!isPhoneVerified)
            {
                var customerPhone =
                    await _customerPhoneRetriever.GetPhoneForCustomerId(request.CustomerId, request.PublisherId, cancellationToken);
                // Both parts must be non-empty. A null result, or a number with an empty code,
                // counts as unverified.
                isPhoneVerified =
                    !(string.IsNullOrEmpty(customerPhone?.PhoneNumber) || string.IsNullOrEmpty(customerPhone?.PhoneCode));
            }

            response.Phone.IsSatisfied = isPhoneVerified;
        }

        return response;
    }
}
