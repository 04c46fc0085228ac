// Replacement of the maker's Core.Exceptions (not available here).
using FluentValidation.Results;

namespace Core.Exceptions;

public class NotFoundException : Exception
{
    public NotFoundException()
    {
    }

    public NotFoundException(string message) : base(message)
    {
    }
}

/// <summary>A request that is not valid.</summary>
public class NotValidException : Exception
{
    public NotValidException(string message) : base(message)
    {
    }

    public NotValidException(ValidationFailure failure) : base($"{failure.PropertyName}: {failure.ErrorMessage}")
    {
    }
}
