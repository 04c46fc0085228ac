/*
 * Defines the mobile payroll creation request and a nested FluentValidation validator that checks
 * the customer id, the amount range, the phone format and the publisher id.
 */
using FluentValidation;

namespace PublisherBackend.PayrollManagement;

public sealed record MobilePayrollCreationRequest(
    string CustomerId,
    long Amount,
    string Phone,
    Guid PublisherId)
{
    public class Validator : AbstractValidator<MobilePayrollCreationRequest>
    {
        public Validator()
        {
            // Each WithMessage replaces the message of only the check just before it in the chain.
            RuleFor(x => x.CustomerId)
                .NotEmpty()
                .WithMessage("missing");
            // Amount must lie in 1 to 1,200,000 inclusive: 0 fails with "invalid", and 1,200,001
            // fails with "tooBig".
            RuleFor(x => x.Amount)
                .GreaterThan(0)
                .WithMessage("invalid")
                .LessThanOrEqualTo(1_200_000)
                .WithMessage("tooBig");
            // The 12-character length check applies only when the value starts with "+"; the
            // empty, minimum-length and digits-only checks (after that "+") apply to every value.
            RuleFor(x => x.Phone)
                .Length(12)
                .When(x => x.Phone?.StartsWith("+") ?? false)
                .WithMessage("invalid")
                .NotEmpty()
                .WithMessage("missing")
                .MinimumLength(11)
                .WithMessage("invalid")
                .Matches("^\\+?[\\d]+$")
                .WithMessage("mustBeNumber");
            // For example, "+12345678901" has 12 characters, with digits after the plus, so it
            // passes every phone check.
            RuleFor(x => x.PublisherId)
                .NotEmpty();
        }
    }
}
