/*
 * Sign-in stand-in: the example has no sign-in service, so every request is signed in as the user
 * and roles that the settings SignIn:UserName and SignIn:Roles (comma-separated) give. The add-ons'
 * role checks then apply as they would for that user: one without an allowed role gets 403.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Dorvatix.Example;

public class SignInStandIn : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "SignInStandIn";

    public SignInStandIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var configuration = Context.RequestServices.GetRequiredService<IConfiguration>();
        var claims = new List<Claim> { new(ClaimTypes.Name, configuration["SignIn:UserName"] ?? "editor") };
        claims.AddRange((configuration["SignIn:Roles"] ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(role => new Claim(ClaimTypes.Role, role)));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}
