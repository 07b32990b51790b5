// Stand-in for the WakeService server, for running the client here: its registration interface.
using System;
using System.Configuration;
using System.Net;

using WakeService.Common;
using WakeService.Common.Exceptions;
using WakeService.Model;
using WakeService.Register.Model;

namespace WakeService.Stub
{
    /// <summary>
    /// POST /sessions registers a session; GET, PUT and DELETE /sessions/{id} read, update and
    /// unregister it, signed with the session's access key.
    /// </summary>
    class RegistrationInterface
    {
        public static void Handle(HttpListenerContext context)
        {
            string[] path = WakeServiceStub.Path(context);
            string method = context.Request.HttpMethod;
            if (path.Length == 0 && method == Constants.HttpVerbs.POST)
            {
                Register(context);
                return;
            }
            if (path.Length != 1)
            {
                throw WakeServiceStub.BadRequest();
            }

            RegistrationSession update = method == Constants.HttpVerbs.PUT ? WakeServiceStub.Read<RegistrationSession>(context) : null;
            RegistrationSession reply = null;
            lock (WakeServiceStub.SessionLock)
            {
                Session session = WakeServiceStub.FindSession(path[0]);
                if (!WakeServiceStub.IsSigned(context, Convert.FromBase64String(session.AccessKey)))
                {
                    throw new ServiceException(HttpStatusCode.Forbidden, (int)ErrorCode.PermissionDenied, Constants.HttpResponses.ERROR_PERMISSION);
                }
                switch (method)
                {
                    case Constants.HttpVerbs.GET:
                        WakeServiceStub.Log(Constants.DiagnosticLogEvents.GET_SESSION_EVENT, session.SessionId);
                        reply = RegistrationSession.FromSession(session);
                        break;
                    case Constants.HttpVerbs.PUT:
                        session.KAPeriod = GrantedPeriod(update.KAPeriod);
                        session.WakeAfter = update.WakeAfter ?? session.WakeAfter;
                        session.UnWakeableSleepPeriod = update.UnWakeableSleepPeriod ?? session.UnWakeableSleepPeriod;
                        WakeServiceStub.Log(Constants.DiagnosticLogEvents.UPDATE_SESSION_EVENT, session.SessionId);
                        break;
                    case Constants.HttpVerbs.DELETE:
                        WakeServiceStub.ChangeStatus(session, Status.NOT_REGISTERED);
                        KeepAliveInterface.Close(session.SessionId);
                        WakeServiceStub.Sessions.Remove(session.SessionId);
                        WakeServiceStub.Log(Constants.DiagnosticLogEvents.UNREGISTER_EVENT, session.SessionId);
                        WakeServiceStub.Reply(context, HttpStatusCode.NoContent, null);
                        return;
                    default:
                        throw WakeServiceStub.BadRequest();
                }
            }
            WakeServiceStub.Reply(context, HttpStatusCode.OK, reply);
        }

        private static void Register(HttpListenerContext context)
        {
            WakeServiceStub.Authenticate(context, "ApiKeyId", "SecretKey");
            RegistrationSession request = WakeServiceStub.Read<RegistrationSession>(context);
            Session session = new Session
            {
                SessionId = CommonUtility.GenerateSessionId(),
                SessionKeySeed = CommonUtility.GenerateRandomUInt(false),
                Nonce = CommonUtility.GenerateRandomUInt(false),
                AccessKey = CommonUtility.GenerateAccessKey(),
                KAPeriod = GrantedPeriod(request.KAPeriod),
                WakeAfter = request.WakeAfter ?? Constants.Configuration.DEFAULT_WAKEAFTER,
                UnWakeableSleepPeriod = request.UnWakeableSleepPeriod ?? Constants.Configuration.DEFAULT_UNWAKEABLE_PERIOD,
                VersionNumber = request.Version ?? 0,
                Capabilities = request.Capabilities,
                Status = Status.UNKNOWN,
                LastStateChange = DateTime.UtcNow
            };
            session.NextSequenceNumber = session.Nonce;
            lock (WakeServiceStub.SessionLock)
            {
                WakeServiceStub.Sessions.Add(session.SessionId, session);
            }
            WakeServiceStub.Log(Constants.DiagnosticLogEvents.REGISTER_EVENT, session.SessionId);
            WakeServiceStub.Reply(context, HttpStatusCode.Created, RegistrationSession.FromSession(session));
        }

        /// <summary>
        /// The asked keep-alive period, capped at the MaxKAPeriod setting; none or 0 is refused.
        /// </summary>
        private static uint GrantedPeriod(int? asked)
        {
            if (asked == null || asked <= 0)
            {
                throw new ServiceException(HttpStatusCode.BadRequest, (int)ErrorCode.BadFormat, Constants.HttpResponses.ERROR_BAD_KAPERIOD);
            }
            return Math.Min((uint)asked, uint.Parse(ConfigurationManager.AppSettings["MaxKAPeriod"]));
        }
    }
}
