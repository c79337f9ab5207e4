// Part of the Master stand-in: gives agents signed tokens for known machine keys and lets only
// requests with a valid token reach the hubs and the API.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;

namespace Master;

public class Tokens
{
    private static readonly string[] ProtectedPaths = { "/agentHub", "/projectHub", "/api" };

    private readonly SymmetricSecurityKey _key = new(RandomNumberGenerator.GetBytes(32));

    private readonly HashSet<string> _machineKeys;

    private readonly TimeSpan _lifetime;

    public Tokens(IEnumerable<string> machineKeys, TimeSpan lifetime)
    {
        _machineKeys = machineKeys.ToHashSet();
        _lifetime = lifetime;
    }

    /// <summary>
    /// How many tokens each machine key was given.
    /// </summary>
    public Dictionary<string, int> Issued { get; } = new();

    public bool IsKnown(string machineKey) => machineKey is not null && _machineKeys.Contains(machineKey);

    public string Create(string machineKey)
    {
        lock (Issued)
        {
            Issued[machineKey] = Issued.GetValueOrDefault(machineKey) + 1;
        }

        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(
            claims: new[] { new Claim(ClaimTypes.Name, machineKey) },
            notBefore: now,
            expires: now + _lifetime,
            signingCredentials: new SigningCredentials(_key, SecurityAlgorithms.HmacSha256));

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Middleware: the hubs and the API need a valid token, from the Authorization header or, for
    /// WebSockets, the access_token query value.
    /// </summary>
    public async Task AuthorizeAsync(HttpContext context, RequestDelegate next)
    {
        if (ProtectedPaths.Any(path => context.Request.Path.StartsWithSegments(path)))
        {
            string header = context.Request.Headers.Authorization;
            string token = header?.StartsWith("Bearer ") == true ? header.Substring("Bearer ".Length) : context.Request.Query["access_token"];

            try
            {
                context.User = new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = _key,
                    NameClaimType = ClaimTypes.Name
                }, out _);
            }
            catch (Exception ex) when (ex is ArgumentException or SecurityTokenException)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("A valid token is needed");
                return;
            }
        }

        await next(context);
    }
}
