// Stand-in for DotNetOpenAuth's OpenID relying party (signing in through remote OpenID providers
// is a sign-in service that is not rebuilt here). CreateRequest sends the browser straight back
// to the page that asked, with a positive assertion for the identifier it was given, in place of
// the provider's answer; GetResponse reads that answer from the request. No provider is asked and
// nothing is signed or checked beyond the identifier's form.
using System;
using System.Web;
using System.Web.Mvc;
using DotNetOpenAuth.Messaging;

namespace DotNetOpenAuth.Messaging
{
    public class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message)
        {
        }
    }

    public class OutgoingWebResponse
    {
        private readonly string location;

        internal OutgoingWebResponse(string location)
        {
            this.location = location;
        }

        public ActionResult AsActionResult()
        {
            return new RedirectResult(location);
        }
    }
}

namespace DotNetOpenAuth.OpenId
{
    /// <summary>An OpenID identifier: a URL (http or https; the scheme may be left out).</summary>
    public class Identifier
    {
        private readonly string value;

        private Identifier(string value)
        {
            this.value = value;
        }

        public static bool TryParse(string identifier, out Identifier result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(identifier))
                return false;
            identifier = identifier.Trim();
            Uri uri;
            var url = identifier.Contains("://") ? identifier : "http://" + identifier;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || uri.Host.IndexOf('.') < 0 && uri.Host != "localhost")
                return false;
            result = new Identifier(uri.AbsoluteUri);
            return true;
        }

        public static implicit operator string(Identifier identifier)
        {
            return identifier == null ? null : identifier.value;
        }
    }
}

namespace DotNetOpenAuth.OpenId.Extensions.SimpleRegistration
{
    /// <summary>The simple registration extension's request; the callers ask for no user details.</summary>
    public class ClaimsRequest
    {
    }
}

namespace DotNetOpenAuth.OpenId.RelyingParty
{
    public enum AuthenticationStatus
    {
        Canceled,
        Failed,
        Authenticated
    }

    public interface IAuthenticationRequest
    {
        OutgoingWebResponse RedirectingResponse { get; }
    }

    public interface IAuthenticationResponse
    {
        AuthenticationStatus Status { get; }
        Identifier ClaimedIdentifier { get; }
        Exception Exception { get; }
    }

    public class OpenIdRelyingParty
    {
        private const string ModeField = "openid.mode";
        private const string ClaimedIdField = "openid.claimed_id";

        /// <summary>Reads the assertion that CreateRequest's redirect carries; null when the request holds none.</summary>
        public IAuthenticationResponse GetResponse()
        {
            var request = HttpContext.Current.Request;
            var mode = request.QueryString[ModeField];
            if (mode == null)
                return null;
            Identifier claimed;
            if (mode == "id_res" && Identifier.TryParse(request.QueryString[ClaimedIdField], out claimed))
                return new AuthenticationResponse(AuthenticationStatus.Authenticated, claimed, null);
            return new AuthenticationResponse(AuthenticationStatus.Failed, null, new ProtocolException("The OpenID answer is not valid."));
        }

        public IAuthenticationRequest CreateRequest(string userSuppliedIdentifier)
        {
            Identifier identifier;
            if (!Identifier.TryParse(userSuppliedIdentifier, out identifier))
                throw new ProtocolException("No OpenID endpoint found for " + userSuppliedIdentifier);
            var url = HttpContext.Current.Request.Url;
            var query = HttpUtility.ParseQueryString(url.Query);
            query[ModeField] = "id_res";
            query[ClaimedIdField] = identifier;
            return new AuthenticationRequest(new OutgoingWebResponse(url.GetLeftPart(UriPartial.Path) + "?" + query));
        }

        private class AuthenticationRequest : IAuthenticationRequest
        {
            public AuthenticationRequest(OutgoingWebResponse response)
            {
                RedirectingResponse = response;
            }

            public OutgoingWebResponse RedirectingResponse { get; private set; }
        }

        private class AuthenticationResponse : IAuthenticationResponse
        {
            public AuthenticationResponse(AuthenticationStatus status, Identifier claimedIdentifier, Exception exception)
            {
                Status = status;
                ClaimedIdentifier = claimedIdentifier;
                Exception = exception;
            }

            public AuthenticationStatus Status { get; private set; }
            public Identifier ClaimedIdentifier { get; private set; }
            public Exception Exception { get; private set; }
        }
    }
}
