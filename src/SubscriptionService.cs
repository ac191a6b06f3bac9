/*
 * Base for services that clients subscribe to with their callback address. Subscribe checks the
 * ClientInfo, gives the client a new ID and passes the token to the derived class's AddClient.
 * Unsubscribe finds the stored token by ID and passes it to RemoveClient. Both first remove
 * clients whose process is gone or whose activity-manager callback cannot be opened. Derived
 * classes own client storage through AddClient, GetClients and RemoveClient. Rejected calls reach
 * the caller as a SubscriptionFault.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using torneTec.PlatformManagement.Service.Access;
using torneTec.PlatformManagement.Service.Contracts;

namespace torneTec.PlatformManagement.Service
{
    abstract public class SubscriptionService : IPmServiceSubscription
    {
        /// <summary>
        /// Compares by ID only. GetClientToken uses it to match tokens sent by clients.
        /// </summary>
        private ClientTokenComparer clientComparer = new ClientTokenComparer();
        /// <summary>
        /// Source of client IDs. Each instance starts at 0, so the first ID handed out is 1.
        /// </summary>
        private ulong clientCounter = 0;
        private IServiceLogger serviceLogger;

        protected IEqualityComparer<ClientToken> ClientComparer
        {
            get
            {
                return this.clientComparer;
            }
        }

        abstract protected string EndpointAddress
        {
            get;
        }

        abstract protected void AddClient(ClientToken token);

        public SubscriptionService(IServiceLogger logger)
        {
            this.serviceLogger = logger;
        }

        abstract protected IEnumerable<ClientToken> GetClients();

        abstract protected void RemoveClient(ClientToken client);

        protected void LogInfo(string message)
        {
            if ((null != this.serviceLogger) && !string.IsNullOrEmpty(message))
            {
                this.serviceLogger.LogInfo(message);
            }
        }

        protected void LogWarning(string message)
        {
            if ((null != this.serviceLogger) && !string.IsNullOrEmpty(message))
            {
                this.serviceLogger.LogWarning(message);
            }
        }

        protected void LogError(string message)
        {
            if ((null != this.serviceLogger) && !string.IsNullOrEmpty(message))
            {
                this.serviceLogger.LogError(message);
            }
        }

        /// <summary>
        /// Returns the clients considered dead. Process.GetProcessById looks up the ID on this
        /// machine and throws ArgumentException when no such process exists, which is logged as "no
        /// longer running". Any other error, such as a callback that cannot be opened, is logged as
        /// a connection failure. Both cases add the client. If GetClients fails, an empty list is
        /// returned.
        /// </summary>
        protected virtual IEnumerable<ClientToken> GetFaultedClients()
        {
            List<ClientToken> result = new List<ClientToken>();
            IEnumerable<ClientToken> clients = null;

            // Get the clients.
            try
            {
                // Get only registered clients of the referenced callback service.
                clients = GetClients();
            }
            catch (Exception ex)
            {
                LogWarning(string.Format("Registered clients could not be determine:\n{0}", ex.Message));
            }

            if (null != clients)
            {
                foreach (ClientToken client in clients)
                {
                    try
                    {
                        // Check if the process is still running
                        Process.GetProcessById(client.ClientInfo.ProcessID);

                        string endpoint = string.Format("{0}/{1}", client.ClientInfo.BaseAddress, client.ClientInfo.EndpointAddress);

                        // Check if client is accessible as callback service
                        // Currently only Activity Manager Callback Service will be checked.
                        // If Callback Service of other services should be checked,
                        // client info should contain the desired Callback Service Interface.
                        if (client.ClientInfo.EndpointAddress.Equals(AddressHelper.GetEndpointAddress(AddressHelper.EnpointAddressType.ActivityManagerCallbackService)))
                        {
                            ICommunicationObject channel = ChannelFactory<IActivityManagerCallbackService>.CreateChannel(new NetTcpBinding(), new EndpointAddress(endpoint)) as ICommunicationObject;
                            ProbeChannel(channel);
                        }
                    }
                    catch (ArgumentException Ex)
                    {
                        string clientName = string.Empty;
                        if (!string.IsNullOrEmpty(client.ClientInfo.Name))
                        {
                            clientName = client.ClientInfo.Name;
                        }

                        LogWarning(string.Format("The process client {0} belongs to is no longer running, the faulted client will be unregistered. Details:\n{1} ", clientName, Ex.Message));

                        result.Add(client);
                    }
                    catch (Exception ex)
                    {
                        string clientName = string.Empty;
                        if (!string.IsNullOrEmpty(client.ClientInfo.Name))
                        {
                            clientName = client.ClientInfo.Name;
                        }

                        LogWarning(string.Format("Connection to client {0} could not be established, the faulted client will be unregistered. Details:\n{1} ", clientName, ex.Message));

                        result.Add(client);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Opens and closes the channel to check that its service is reachable; a channel that fails is aborted.
        /// </summary>
        protected static void ProbeChannel(ICommunicationObject channel)
        {
            try
            {
                channel.Open();
                channel.Close();
            }
            catch
            {
                channel.Abort();
                throw;
            }
        }

        /// <summary>
        /// Closes the channel, or aborts it where it is faulted: closing it then would throw and hide the call's error.
        /// </summary>
        protected static void CloseChannel(ICommunicationObject channel)
        {
            if (channel.State == CommunicationState.Faulted)
            {
                channel.Abort();
            }
            else
            {
                channel.Close();
            }
        }

        /// <summary>
        /// Failures are logged, not thrown, so one bad removal does not stop the rest in
        /// UnregisterFaultedCallbackServices.
        /// </summary>
        protected void UnregisterInternal(ClientToken client)
        {
            try
            {
                // unregister client.
                RemoveClient(client);
            }
            catch (Exception ex)
            {
                string clientName = string.Empty;
                if (!string.IsNullOrEmpty(client.ClientInfo.Name))
                {
                    clientName = client.ClientInfo.Name;
                }

                LogWarning(string.Format("The client {0} has not been unregistered properly:\n{1}", clientName, ex.Message));
            }
        }

        protected void UnregisterFaultedCallbackServices()
        {
            // The faulted list is built in full before any removal, so removing clients does not
            // disturb the enumeration.
            IEnumerable<ClientToken> faultedClients = GetFaultedClients();

            foreach (ClientToken faultedClient in faultedClients)
            {
                UnregisterInternal(faultedClient);
            }
        }

        /// <summary>
        /// Pre-increment, so the first ID is 1 and no token receives 0.
        /// </summary>
        protected ulong CreateClientId()
        {
            return ++this.clientCounter;
        }

        /// <summary>
        /// Throws a SubscriptionFault.
        /// </summary>
        /// <param name="message">Description</param>
        protected void ThrowSubscriptionFault(string message)
        {
            // Logs the message as an error before throwing.
            LogError(message);

            SubscriptionFault subscriptionFault = new SubscriptionFault();

            subscriptionFault.Message = message;

            throw new FaultException<SubscriptionFault>(subscriptionFault);
        }

        /// <summary>
        /// Returns the registered ClientToken corresponding to the passed ClientToken.
        /// Returns null if no registered ClientToken corresponds to the passed ClientToken. 
        /// (This could be the case if the client ist still registered, although the callback 
        /// service is not reachable. A call to UnregisterFaultedCallbackServices deletes
        /// ClientTokens of unreachable callback services).
        /// </summary>
        protected ClientToken GetClientToken(ClientToken client)
        {
            IEnumerable<ClientToken> clients = null;

            try
            {
                clients = GetClients();
            }
            catch (Exception ex)
            {
                LogWarning(string.Format("Registered clients could not be determined:\n{0}", ex.Message));
            }

            if (null == clients)
            {
                return null;
            }
            else
            {
                // Matches by ID and returns the stored instance. IDs come from CreateClientId, so
                // at most one stored token matches.
                return clients.FirstOrDefault(x => this.ClientComparer.Equals(x, client));
            }
        }

        /// <summary>
        /// The faulted-client cleanup runs before the null check, so it happens even for a null
        /// token. A client that the cleanup just removed as faulted then gets the "not registered"
        /// error.
        /// </summary>
        protected void Unregister(ClientToken clientToken)
        {
            // Unregister lost callback services first.
            // Callback services that cannot be reached not able to unregister themself
            UnregisterFaultedCallbackServices();

            if (null == clientToken)
            {
                throw new Exception("The ClientToken could not be received.");
            }

            // Get the corresponding token of the registered client.
            ClientToken clientTokenRegistered = GetClientToken(clientToken);

            // Check if the client is registered.
            if (null == clientTokenRegistered)
            {
                throw new Exception("Client is not registered, probably already unregistered before due connection fault.");
            }

            UnregisterInternal(clientTokenRegistered);
        }

        /// <summary>
        /// EndpointAddress must equal this service's EndpointAddress exactly; for
        /// RecentHardwareManager that is the enum member's name. Any failure, including one in
        /// AddClient, becomes a SubscriptionFault. The name goes into messages only when the client
        /// gave one.
        /// </summary>
        public virtual ClientToken Subscribe(ClientInfo clientInfo)
        {
            ClientToken clientToken = new ClientToken();
            string clientName = string.Empty;

            try
            {
                // Unregister lost callback services first.                
                // Callback services that cannot be reached not able to unregister themself
                UnregisterFaultedCallbackServices();

                if (clientInfo == null)
                {
                    throw new Exception("The ClientInfo could not be received.");
                }
                else
                {
                    if (!string.IsNullOrEmpty(clientInfo.Name))
                    {
                        clientName = clientInfo.Name;
                    }


                    if (string.IsNullOrEmpty(clientInfo.BaseAddress))
                    {
                        throw new Exception("The ClientInfo contains an invalid BaseAddress.");
                    }

                    if (string.IsNullOrEmpty(clientInfo.EndpointAddress) || !clientInfo.EndpointAddress.Equals(this.EndpointAddress))
                    {
                        throw new Exception("The ClientInfo contains an invalid EndpointAddress.");
                    }
                }

                // The ID is assigned only after every check passes, so rejected calls do not use
                // up IDs.
                clientToken.ID = CreateClientId();
                clientToken.ClientInfo = clientInfo;

                // Add client.
                AddClient(clientToken);

                LogInfo(string.Format("Client {0} has been registered as service.", clientName));
            }
            catch (Exception ex)
            {
                ThrowSubscriptionFault(string.Format("The client {0} has not been registered properly as service:\n{1}", clientName, ex.Message));
            }

            return clientToken;
        }

        public virtual void Unsubscribe(ClientToken clientToken)
        {
            string clientName = string.Empty;

            // The name is read under null guards so the error message can be built. The null check
            // that throws is in Unregister.
            if ((null != clientToken) && (null != clientToken.ClientInfo))
            {
                if (!string.IsNullOrEmpty(clientToken.ClientInfo.Name))
                {
                    clientName = clientToken.ClientInfo.Name;
                }
            }

            try
            {
                Unregister(clientToken);

                LogInfo(string.Format("The client {0} has been unregistered from service subscription.", clientName));
            }
            catch (Exception ex)
            {
                ThrowSubscriptionFault(string.Format("The client {0} has not been unregistered properly from service subscription:\n{1}", clientName, ex.Message));
            }
        }
    }
}
