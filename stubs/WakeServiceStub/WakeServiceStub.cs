// Stand-in for the WakeService server, for running the client here: one process, sessions in
// memory, only the calls that the client makes.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Web;

using WakeService.Common;
using WakeService.Common.Exceptions;
using WakeService.Model;
using WakeService.Register.Model;

namespace WakeService.Stub
{
    /// <summary>
    /// Starts the registration, wake-request and keep-alive interfaces and holds what they share:
    /// the sessions, under one lock, and the request plumbing.
    /// </summary>
    class WakeServiceStub
    {
        #region Shared state
        public static readonly object SessionLock = new object();
        public static readonly Dictionary<Guid, Session> Sessions = new Dictionary<Guid, Session>();
        #endregion

        public static void Main(string[] args)
        {
            Listen(ConfigurationManager.AppSettings[Constants.Configuration.REGISTRATION_SERVER_NAME], RegistrationInterface.Handle, Constants.DiagnosticLogEvents.REGISTER_ERROR_EVENT);
            Listen(ConfigurationManager.AppSettings[Constants.Configuration.WAKE_SERVICE_URI], WakeRequestInterface.Handle, Constants.DiagnosticLogEvents.WR_ERROR_EVENT);
            KeepAliveInterface.Run(ConfigurationManager.AppSettings[Constants.Configuration.KA_SERVER_NAME], int.Parse(ConfigurationManager.AppSettings["KAServerPort"]));
        }

        #region Sessions
        /// <summary>
        /// Called under SessionLock.
        /// </summary>
        public static Session FindSession(string id)
        {
            Guid sessionId;
            Session session;
            if (!Guid.TryParse(id, out sessionId) || !Sessions.TryGetValue(sessionId, out session))
            {
                throw new NoSuchSessionException(id);
            }
            return session;
        }

        /// <summary>
        /// Called under SessionLock. Every status change is an update for the session's subscribers.
        /// </summary>
        public static void ChangeStatus(Session session, Status status)
        {
            session.Status = status;
            session.LastStateChange = DateTime.UtcNow;
            WakeRequestInterface.RecordUpdate(session);
        }

        public static void Log(string logEvent, object sessionId)
        {
            Console.WriteLine(CommonUtility.ISO8601UniversalDate(DateTime.UtcNow) + " " + logEvent + " " + sessionId);
        }
        #endregion

        #region Requests
        private static void Listen(string prefix, Action<HttpListenerContext> handler, string errorEvent)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem((state) => Serve(context, handler, errorEvent));
                }
            }).Start();
        }

        /// <summary>
        /// The one place where a refused call becomes its status code, X-SubStatusCode and reason.
        /// </summary>
        private static void Serve(HttpListenerContext context, Action<HttpListenerContext> handler, string errorEvent)
        {
            try
            {
                handler(context);
            }
            catch (Exception e)
            {
                ServiceException se = e as ServiceException;
                if (e is NoSuchSessionException)
                {
                    se = new ServiceException(HttpStatusCode.NotFound, (int)ErrorCode.SessionNotFound, Constants.HttpResponses.ERROR_SESSION_NOT_FOUND);
                }
                else if (se == null)
                {
                    se = new ServiceException(HttpStatusCode.InternalServerError, (int)ErrorCode.ServerFault, Constants.HttpResponses.ERROR_SERVER);
                }
                Log(errorEvent, context.Request.HttpMethod + " " + context.Request.RawUrl + " " + se + " " + e.Message);
                context.Response.StatusCode = (int)se.StatusCode;
                context.Response.StatusDescription = se.ReasonPhrase;
                context.Response.Headers[Constants.HttpHeaders.X_ERROR_CODE] = se.SubStatusCode.ToString();
            }
            context.Response.Close();
        }

        /// <summary>
        /// The path's segments after the first, e.g. { "updates", token } for /sessions/updates/token.
        /// </summary>
        public static string[] Path(HttpListenerContext context)
        {
            string[] segments = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (segments[0] != "sessions")
            {
                throw BadRequest();
            }
            return segments[1..];
        }

        public static string Query(HttpListenerContext context, string name)
        {
            return HttpUtility.ParseQueryString(new Uri(context.Request.Url, context.Request.RawUrl).Query)[name];
        }

        public static bool IsSigned(HttpListenerContext context, byte[] key)
        {
            string signature = Query(context, Constants.Authentication.SIGNATURE);
            return signature != null && CommonUtility.IsValidSignature(new Uri(context.Request.Url, context.Request.RawUrl), key, signature);
        }

        /// <summary>
        /// Checks that the call is signed with the credential's secret under its apikeyid.
        /// </summary>
        public static string Authenticate(HttpListenerContext context, string apiKeyIdSetting, string secretKeySetting)
        {
            RegistrationCredential credential = new RegistrationCredential { ApiKeyId = ConfigurationManager.AppSettings[apiKeyIdSetting], SecretKey = ConfigurationManager.AppSettings[secretKeySetting] };
            string apiKeyId = Query(context, Constants.Authentication.APIKEYID);
            if (string.IsNullOrEmpty(apiKeyId))
            {
                throw new ServiceException(HttpStatusCode.Unauthorized, (int)ErrorCode.MissingApiKeyId, Constants.HttpResponses.ERROR_UNAUTHORIZED);
            }
            if (!credential.Equals(new RegistrationCredential { ApiKeyId = apiKeyId }) || !IsSigned(context, Convert.FromBase64String(credential.SecretKey)))
            {
                throw new ServiceException(HttpStatusCode.Unauthorized, (int)ErrorCode.AppNotAuthorized, Constants.HttpResponses.ERROR_UNAUTHORIZED);
            }
            return apiKeyId;
        }

        public static ServiceException BadRequest()
        {
            return new ServiceException(HttpStatusCode.BadRequest, (int)ErrorCode.BadFormat, Constants.HttpResponses.ERROR_BAD_DATA);
        }

        public static T Read<T>(HttpListenerContext context)
        {
            return (T)new DataContractSerializer(typeof(T)).ReadObject(context.Request.InputStream);
        }

        public static void Reply(HttpListenerContext context, HttpStatusCode statusCode, object body)
        {
            context.Response.StatusCode = (int)statusCode;
            if (body != null)
            {
                context.Response.ContentType = Constants.ContentTypes.APPLICATION_XML;
                new DataContractSerializer(body.GetType()).WriteObject(context.Response.OutputStream, body);
            }
        }
        #endregion
    }
}
