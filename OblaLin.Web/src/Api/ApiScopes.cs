using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace OblaLin.Web.Api;

/// <summary>
/// Ruteniveau-guards for API'et. Scope-tjekket hookes ind som et endpoint-filter på gruppen
/// i stedet for at gentage tests i hver enkelt handler, så et nyt endpoint altid får
/// scope-tjekket med.
/// </summary>
public static class ApiScopes
{
    /// <summary>
    /// Sikrer at GET-forespørgsler kun passerer, når brugeren har scope "read".
    /// Andre forespørgsler passerer uændret.
    /// </summary>
    public static TBuilder RequireRead<TBuilder>( this TBuilder builder )
        where TBuilder : IEndpointConventionBuilder
    {
        return builder.AddEndpointFilter( async ( context, next ) =>
        {
            // Only GET is checked here; other methods pass even without the read scope.
            if( HttpMethods.IsGet( context.HttpContext.Request.Method ) &&
                !ApiTokenHandler.HasScope( context.HttpContext.User, "read" ) )
            {
                // The filter stops here and the handler never runs for this request.
                return Results.Problem(
                    statusCode: StatusCodes.Status403Forbidden,
                    title: "Tokenet må ikke læse",
                    detail: "API-tokenet mangler scope \"read\"." );
            }

            // Any method other than GET, and any GET with the read scope, reaches the next filter
            // or the handler, and its result is returned as is.
            return await next( context ).ConfigureAwait( false );
        } );
    }
}
