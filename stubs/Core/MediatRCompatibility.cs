// Compatibility shim: MediatR 11's AsyncRequestHandler, which MediatR 12 dropped. MediatR 11 can't run here
// (the only MediatR.Contracts served, 2.0.1, breaks its handlers of non-generic IRequest), so the module runs
// on MediatR 12.5 and keeps this base class for its handlers of IRequest.
namespace MediatR;

public abstract class AsyncRequestHandler<TRequest> : IRequestHandler<TRequest>
    where TRequest : IRequest
{
    Task IRequestHandler<TRequest>.Handle(TRequest request, CancellationToken cancellationToken) =>
        Handle(request, cancellationToken);

    protected abstract Task Handle(TRequest request, CancellationToken cancellationToken);
}
