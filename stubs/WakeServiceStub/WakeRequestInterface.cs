// Stand-in for the WakeService server, for running the client here: its wake-request interface.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;

using WakeService.Common;
using WakeService.Common.Exceptions;
using WakeService.Model;
using WakeService.WakeRequest.Model;

namespace WakeService.Stub
{
    /// <summary>
    /// Session state, wakes, subscriptions and updates, every call signed with the WR credential.
    /// </summary>
    class WakeRequestInterface
    {
        #region Subscriptions
        // Subscription data by session id and subscriber.
        private static readonly Dictionary<Tuple<Guid, string>, string> subscriptions = new Dictionary<Tuple<Guid, string>, string>();
        // The latest unacknowledged copy of each changed session, by subscriber and session id.
        private static readonly Dictionary<string, Dictionary<Guid, Session>> updates = new Dictionary<string, Dictionary<Guid, Session>>();
        // The copies each read token returned.
        private static readonly Dictionary<string, List<Session>> readTokens = new Dictionary<string, List<Session>>();
        private static readonly HttpClient notifier = new HttpClient();
        #endregion

        public static void Handle(HttpListenerContext context)
        {
            string apiKeyId = WakeServiceStub.Authenticate(context, "WRApiKeyId", "WRSecretKey");
            string[] path = WakeServiceStub.Path(context);
            string method = context.Request.HttpMethod;
            if (path.Length == 1 && path[0] == "updates" && method == Constants.HttpVerbs.GET)
            {
                ReadUpdates(context, apiKeyId);
            }
            else if (path.Length == 2 && path[0] == "updates" && method == Constants.HttpVerbs.DELETE)
            {
                AcknowledgeUpdates(context, apiKeyId, path[1]);
            }
            else if (path.Length == 1 && method == Constants.HttpVerbs.GET)
            {
                WakeRequestSession state;
                lock (WakeServiceStub.SessionLock)
                {
                    state = WakeRequestSession.FromSession(WakeServiceStub.FindSession(path[0]));
                }
                WakeServiceStub.Log(Constants.DiagnosticLogEvents.GET_SESSIONSTATE_EVENT, path[0]);
                WakeServiceStub.Reply(context, HttpStatusCode.OK, state);
            }
            else if (path.Length == 2 && path[1] == "wakerequests" && method == Constants.HttpVerbs.POST)
            {
                Wake(context, path[0]);
            }
            else if (path.Length == 2 && path[1] == "subscriptions")
            {
                Subscribe(context, apiKeyId, path[0], method);
            }
            else
            {
                throw WakeServiceStub.BadRequest();
            }
        }

        private static void Wake(HttpListenerContext context, string id)
        {
            WakeupRequest request = WakeServiceStub.Read<WakeupRequest>(context);
            byte[] message;
            try
            {
                message = Convert.FromBase64String(request.WakeMessage ?? "");
            }
            catch (FormatException)
            {
                throw WakeServiceStub.BadRequest();
            }
            if (message.Length > Constants.Configuration.MAX_WAKE_MSG_LENGTH)
            {
                throw WakeServiceStub.BadRequest();
            }
            Guid appId;
            Guid.TryParse(WakeServiceStub.Query(context, "appId"), out appId);

            lock (WakeServiceStub.SessionLock)
            {
                Session session = WakeServiceStub.FindSession(id);
                if (session.Status != Status.SLEEPING || session.WakeableIn > 0)
                {
                    throw new ServiceException(HttpStatusCode.Conflict, (int)ErrorCode.NotWakeable, Constants.HttpResponses.ERROR_NOT_SLEEPING);
                }
                KeepAliveInterface.Wake(session, appId, message);
            }
            WakeServiceStub.Log(Constants.DiagnosticLogEvents.WAKE_SENT_EVENT, id);
            WakeServiceStub.Reply(context, HttpStatusCode.NoContent, null);
        }

        private static void Subscribe(HttpListenerContext context, string apiKeyId, string id, string method)
        {
            lock (WakeServiceStub.SessionLock)
            {
                Session session = WakeServiceStub.FindSession(id);
                Tuple<Guid, string> key = Tuple.Create(session.SessionId, apiKeyId);
                if (method == Constants.HttpVerbs.POST)
                {
                    session.Subscribers.Remove(apiKeyId);
                    session.Subscribers.Add(apiKeyId);
                    subscriptions[key] = WakeServiceStub.Query(context, "data");
                }
                else if (method == Constants.HttpVerbs.DELETE)
                {
                    session.Subscribers.Remove(apiKeyId);
                    subscriptions.Remove(key);
                }
                else
                {
                    throw WakeServiceStub.BadRequest();
                }
            }
            bool subscribed = method == Constants.HttpVerbs.POST;
            WakeServiceStub.Log(subscribed ? Constants.DiagnosticLogEvents.SUBSCRIBE_EVENT : Constants.DiagnosticLogEvents.UNSUBSCRIBE_EVENT, id);
            WakeServiceStub.Reply(context, subscribed ? HttpStatusCode.OK : HttpStatusCode.NoContent, null);
        }

        /// <summary>
        /// Called under SessionLock whenever the session's status changes: an update for each
        /// subscriber, who is also notified with its subscription data.
        /// </summary>
        public static void RecordUpdate(Session session)
        {
            foreach (string subscriber in session.Subscribers)
            {
                if (!updates.ContainsKey(subscriber))
                {
                    updates[subscriber] = new Dictionary<Guid, Session>();
                }
                updates[subscriber][session.SessionId] = new Session(session);
                Notify(session.SessionId, subscriptions.GetValueOrDefault(Tuple.Create(session.SessionId, subscriber)));
            }
        }

        private static void Notify(Guid sessionId, string data)
        {
            string url = ConfigurationManager.AppSettings["NotificationUrl"] + Constants.Configuration.NOTIFY_URL_SEPERATOR + "sessionid=" + sessionId + "&data=" + HttpUtility.UrlEncode(data);
            notifier.GetAsync(url).ContinueWith(task => WakeServiceStub.Log(task.IsFaulted ? "Notification failed: " + task.Exception.InnerException.Message : Constants.DiagnosticLogEvents.NOTIFICATION_SENT, sessionId));
        }

        private static void ReadUpdates(HttpListenerContext context, string apiKeyId)
        {
            string token = Guid.NewGuid().ToString("N");
            List<Session> read;
            lock (WakeServiceStub.SessionLock)
            {
                read = updates.ContainsKey(apiKeyId) ? updates[apiKeyId].Values.ToList() : new List<Session>();
                readTokens[token] = read;
            }
            WakeServiceStub.Log(Constants.DiagnosticLogEvents.READ_UPDATES_EVENT, token);
            context.Response.Headers[Constants.HttpHeaders.X_READ_TOKEN] = token;
            WakeServiceStub.Reply(context, HttpStatusCode.OK, new NotificationList(read.Select(s => NotificationSession.FromSession(s, apiKeyId))));
        }

        private static void AcknowledgeUpdates(HttpListenerContext context, string apiKeyId, string token)
        {
            lock (WakeServiceStub.SessionLock)
            {
                List<Session> read;
                if (!readTokens.TryGetValue(token, out read))
                {
                    throw new ServiceException(HttpStatusCode.NotFound, (int)ErrorCode.BadFormat, Constants.HttpResponses.ERROR_BAD_DATA);
                }
                readTokens.Remove(token);
                foreach (Session copy in read)
                {
                    // A session that changed again since the read keeps its newer update.
                    if (updates[apiKeyId].TryGetValue(copy.SessionId, out Session latest) && latest == copy)
                    {
                        updates[apiKeyId].Remove(copy.SessionId);
                    }
                }
            }
            WakeServiceStub.Log(Constants.DiagnosticLogEvents.ACK_UPDATES_EVENT, token);
            WakeServiceStub.Reply(context, HttpStatusCode.OK, null);
        }
    }
}
