/*
 * Sends requests to a local service over two named pipes: one for broker agent calls and one for
 * user calls. Each public operation wraps its data in a Request with a RequestTask and an optional
 * MessageBody string, picks a pipe, and returns the service's Response. Each pipe has its own
 * lock, so calls on one pipe run one at a time while a call on the other pipe can proceed at the
 * same time. Each request opens a new connection and fails with a TimeoutException if the service
 * does not accept it within ten seconds.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace Obrotro.VirtApp.Vda.Common
{
    using Studio.PowerShellManager;

    public static class AppVService
    {
        /// <summary>
        /// These two locks are separate so that a slow broker agent request never blocks a user
        /// request, and the other way round.
        /// </summary>
        private static readonly object BrokerAgentPipeThreadLock = new object();
        private static readonly object UserPipeThreadLock = new object();

        /// <summary>
        /// How long a request waits for the service's pipe before it gives up with a TimeoutException.
        /// </summary>
        private const int PipeConnectTimeoutMilliseconds = 10000;

        public static Response SendBrokerAgentPipeMessage(Request request)
        {
            // The lock is held through the connect, the send and the wait for the response, so a
            // second caller waits for the whole round trip to finish.
            lock (BrokerAgentPipeThreadLock)
            {
                Logger.LogMessage("Sending Broker Agent message to service...");
                // "." means the local machine. Impersonation level lets the service act as the
                // calling identity while it handles the request.
                var pipeServer = new NamedPipeClientStream(
                    ".",
                    "galretiaAppVSeviceBrokerAgentPipe",
                    PipeDirection.InOut,
                    PipeOptions.WriteThrough,
                    TokenImpersonationLevel.Impersonation);

                Logger.LogMessage("Waiting to connect to service...");
                // If the service is not listening within PipeConnectTimeoutMilliseconds, Connect
                // throws a TimeoutException, which reaches the caller after the lock is released.
                pipeServer.Connect(PipeConnectTimeoutMilliseconds);
                Logger.LogMessage("Connected to service.");

                return ServiceBrokerProtocolHelper.SendRequest(request, pipeServer);
            }
        }

        /// <summary>
        /// This works like SendBrokerAgentPipeMessage but uses the user pipe and its own lock.
        /// </summary>
        public static Response SendUserPipeMessage(Request request)
        {
            lock (UserPipeThreadLock)
            {
                Logger.LogMessage("Sending User message to service...");
                var pipeServer = new NamedPipeClientStream(
                    ".",
                    "galretiaAppVSeviceUserPipe",
                    PipeDirection.InOut,
                    PipeOptions.WriteThrough,
                    TokenImpersonationLevel.Impersonation);

                Logger.LogMessage("Waiting to connect to service...");
                pipeServer.Connect(PipeConnectTimeoutMilliseconds);
                Logger.LogMessage("Connected to service.");

                return ServiceBrokerProtocolHelper.SendRequest(request, pipeServer);
            }
        }

        /// <summary>
        /// The operations below differ only in their task, their body and the pipe they use; the
        /// finally block logs exit even when the connect times out or the send throws.
        /// </summary>
        public static Response UpdateIsolationGroupsFromBrokerAgent()
        {
            Logger.LogEntry();
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.UpdateIsolationGroups });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response UpdateIsolationGroupsFromUser(string isolationGroupStartDetails)
        {
            Logger.LogEntry();
            try
            {
                return SendUserPipeMessage(new Request { RequestTask = RequestTask.UpdateIsolationGroups, MessageBody = isolationGroupStartDetails });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// This request has no body, so MessageBody keeps its default value.
        /// </summary>
        public static Response CleanUpAppVCache()
        {
            Logger.LogEntry();
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.CleanupCache});
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response AddAppVPackageFromBrokerAgent(string applicationStartDetails)
        {
            Logger.LogEntry();
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.AddAppVPackage, MessageBody = applicationStartDetails });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response AddAppVPackageFromUser(string applicationStartDetails)
        {
            Logger.LogEntry();
            try
            {
                return SendUserPipeMessage(new Request { RequestTask = RequestTask.AddAppVPackage, MessageBody = applicationStartDetails });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response MountAppAttachDiskFromBrokerAgent(string appattachStartDetails)
        {
            Logger.LogEntry();
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.MountAppAttachDisk, MessageBody = appattachStartDetails });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response MountAppAttachDiskFromUser(string appattachStartDetails)
        {
            Logger.LogEntry();
            try
            {
                return SendUserPipeMessage(new Request { RequestTask = RequestTask.MountAppAttachDisk, MessageBody = appattachStartDetails });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response StageAppAttachMsixPackageFromBrokerAgent(string appattachStartDetails)
        {
            Logger.LogEntry();
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.StageAppAttachMsixPackage, MessageBody = appattachStartDetails });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response StageAppAttachMsixPackageFromUser(string appattachStartDetails)
        {
            Logger.LogEntry();
            try
            {
                return SendUserPipeMessage(new Request { RequestTask = RequestTask.StageAppAttachMsixPackage, MessageBody = appattachStartDetails });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Unlike the staging and mounting calls, registration is offered only on the user pipe.
        /// </summary>
        public static Response RegisterAppAttachMsixPackage(string appattachStartDetails)
        {
            Logger.LogEntry();
            try
            {
                return SendUserPipeMessage(new Request { RequestTask = RequestTask.RegisterAppAttachMsixPackage, MessageBody = appattachStartDetails });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Builds a colon-separated body of the form "flag:sid:ids". When the feature is enabled, a
        /// UserSid of "S-1-5-21-1" and AvailablePackagedAppIds of "a,b" give "True:S-1-5-21-1:a,b",
        /// because a bool joined to a string becomes "True" or "False". When the feature is
        /// disabled, the body is "False::".
        /// </summary>
        public static Response PublishAtLogon(IEnumerable<KeyValuePair<string, string>> sessionData)
        {
            Logger.LogEntry();
            var availablePackagedAppIds = string.Empty;
            var userSid = string.Empty;

            try
            {
                if (CommonFunctions.VdaFeatureEnabled("PublishPackagedApplicationsAtLogon"))
                {
                    // Keys are matched without regard to case. A key that is missing leaves an
                    // empty part, for example "True::a,b". If a key appears twice before both
                    // values are found, the later value wins.
                    foreach (KeyValuePair<string, string> pair in sessionData)
                    {
                        if (pair.Key.Equals("AvailablePackagedAppIds", StringComparison.OrdinalIgnoreCase))
                        {
                            availablePackagedAppIds = pair.Value;
                        }
                        if (pair.Key.Equals("UserSid", StringComparison.OrdinalIgnoreCase))
                        {
                            userSid = pair.Value;
                        }

                        // The loop stops as soon as both values are non-empty, so keys that come
                        // later are never read.
                        if (!string.IsNullOrEmpty(availablePackagedAppIds) && !string.IsNullOrEmpty(userSid))
                        {
                            break;
                        }
                    }

                    // MessageBody w/ published data
                    var request = new Request { RequestTask = RequestTask.PublishPackagedApplicationAtLogon, MessageBody = true + ":" + userSid + ":" + availablePackagedAppIds };
                    return SendBrokerAgentPipeMessage(request);
                }

                // MessageBody with no published data
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.PublishPackagedApplicationAtLogon, MessageBody = false + "::" });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response PrepareAppVServerDiscovery(byte[] commandMessage)
        {
            Logger.LogEntry();
            try
            {
                // The bytes are decoded as UTF-8 and sent as text; a null array makes GetString
                // throw before any connection is made.
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.PrepareAppVServerDiscovery, MessageBody = Encoding.UTF8.GetString(commandMessage) });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// This sends the same kind of request as PrepareAppVServerDiscovery, with a different
        /// task.
        /// </summary>
        public static Response StartAppVServerDiscovery(byte[] commandMessage)
        {
            Logger.LogEntry();
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.StartAppVServerDiscovery, MessageBody = Encoding.UTF8.GetString(commandMessage) });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public static Response StartPackageDiscovery(byte[] commandMessage)
        {
            Logger.LogEntry();
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.StartPackageDiscovery, MessageBody = Encoding.UTF8.GetString(commandMessage) });
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// The progress report also goes over the broker agent pipe, so it waits behind any broker
        /// agent request already in progress.
        /// </summary>
        public static Response ReportDiscoveryProgress(byte[] commandMessage)
        {
            Logger.LogEntry();
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.ReportDiscoveryProgress, MessageBody = Encoding.UTF8.GetString(commandMessage) });
            }
            finally
            {
                Logger.LogExit();
            }
        }
    }
}
