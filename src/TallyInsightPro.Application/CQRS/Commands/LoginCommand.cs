/*
 * Carries a username and password through MediatR to a handler that passes them to the injected
 * auth service's login.
 */
using MediatR;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Application.CQRS.Commands;

public sealed record LoginCommand(string Username, string Password) : IRequest<AuthResult>;

public sealed class LoginCommandHandler : IRequestHandler<LoginCommand, AuthResult>
{
    private readonly IAuthService _authService;
    public LoginCommandHandler(IAuthService authService) => _authService = authService;

    /// <summary>
    /// Returns the service's task without awaiting it, so its result and exceptions reach the
    /// sender directly.
    /// </summary>
    public Task<AuthResult> Handle(LoginCommand request, CancellationToken cancellationToken)
        => _authService.LoginAsync(request.Username, request.Password, cancellationToken);
}
