// Stand-in of the host server's sign-in service: POST /token gives tokens, the Bearer handler accepts them.
using System;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Tdms
{
  public static class TdmsSignIn
  {
    private const int Lifetime = 86400;

    public static IServiceCollection AddTdmsSignIn(this IServiceCollection services)
    {
      services.AddAuthentication("Bearer").AddScheme<AuthenticationSchemeOptions, TokenHandler>("Bearer", null);
      return services;
    }

    // Basic login:password of a stored user, or ?authType=WIN for the server's Windows account
    public static IEndpointConventionBuilder MapTdmsSignIn(this IEndpointRouteBuilder endpoints) =>
      endpoints.MapPost("/token", (HttpContext context, TdmsServer server) =>
      {
        string header = context.Request.Headers.Authorization.ToString();
        TDMSUser user = null;
        if (header.StartsWith("Basic "))
        {
          string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
          user = server.Users.FirstOrDefault(u => u.AllowLogin && u.Login == pair[0] && pair.Length == 2 && u.Password == pair[1]);
        }
        else if (context.Request.Query["authType"] == "WIN")
        {
          user = server.Users.First(u => u.SysName == server.WindowsAccount);
        }
        if (user == null) return Results.Unauthorized();
        string token = Guid.NewGuid().ToString("N");
        server.Tokens[token] = (user.SysName, DateTime.UtcNow.AddSeconds(Lifetime));
        return Results.Json(new { access_token = token, username = user.Login, expires_in = Lifetime });
      });

    private class TokenHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
      private readonly TdmsServer server;

      public TokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, TdmsServer server)
        : base(options, logger, encoder)
      {
        this.server = server;
      }

      protected override Task<AuthenticateResult> HandleAuthenticateAsync()
      {
        string header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return Task.FromResult(AuthenticateResult.NoResult());
        if (!server.Tokens.TryGetValue(header.Substring(7), out var token) || token.Expires < DateTime.UtcNow)
          return Task.FromResult(AuthenticateResult.Fail("Unknown or expired token"));
        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, token.User) }, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
      }
    }
  }
}
