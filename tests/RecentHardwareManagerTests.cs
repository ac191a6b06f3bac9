/*
 * Tests the recent hardware manager over net.tcp. Each test begins with a running program and
 * client C already subscribed for list callbacks. The two Describe helpers turn either a returned
 * list or the XML list file into one "name:type" string, marking peripherals with "*", so results
 * compare as text. Edit writes a list file directly, and the last three tests use it to check when
 * such outside edits reach subscribers. The checks depend on whether the activity manager
 * subscription succeeded and on whether another client holds the update activity.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Xml.Linq;
using torneTec.PlatformManagement.Service.Access;
using torneTec.PlatformManagement.Service.Contracts;
using Xunit;

namespace torneTec.PlatformManagement.Service.Tests
{
    public class RecentHardwareManagerTests : ServiceTest
    {
        /// <summary>
        /// C's callback host, which records each RecentHardwareChanged call for Next to return.
        /// </summary>
        private readonly TestClient client;
        /// <summary>
        /// The token that every add, update and remove call in these tests passes as C.
        /// </summary>
        private readonly ClientToken token;

        public RecentHardwareManagerTests()
        {
            // C listens on port 8744, and the watcher clients in later tests use 8745, so their
            // hosts do not collide.
            this.client = Client("C", 8744, AddressHelper.EnpointAddressType.RecentHardwareManagerCallbackService);
            this.token = this.Subscription.Subscribe(this.client.Info);
        }

        private IPmServiceSubscription Subscription
        {
            // Channel caches one channel per address, so repeated property reads reuse it until
            // Stop clears the cache.
            get { return Channel<IPmServiceSubscription>(AddressHelper.RecentHardwareManagerSubscriptionAddress); }
        }

        private IRecentHardwareManager Manager
        {
            get { return Channel<IRecentHardwareManager>(AddressHelper.RecentHardwareManagerAddress); }
        }

        private static PlatformRegisterInfo Item(string name, string platformType, bool isPeripheral = false)
        {
            return new PlatformRegisterInfo { Name = name, PlatformType = platformType, IsPeripheral = isPeripheral };
        }

        private static string Describe(IEnumerable<PlatformRegisterInfo> items)
        {
            // Keeps the order of the items, for example Item("p", "T1", true) becomes "p:T1*".
            return string.Join(",", items.Select(item => item.Name + ":" + item.PlatformType + (item.IsPeripheral ? "*" : "")));
        }

        private static string Describe(string file)
        {
            return Describe(XDocument.Load(file).Root.Elements("PlatformRegisterInfo").Select(element => Item(
                (string)element.Element("Name"), (string)element.Element("PlatformType"), (bool)element.Element("IsPeripheral"))));
        }

        /// <summary>
        /// Writes the file as an editor outside the program does.
        /// </summary>
        private static void Edit(string file, params PlatformRegisterInfo[] items)
        {
            // bool.ToString gives "True" or "False", which the XML boolean format does not accept,
            // so the value is lowered to "true" or "false".
            File.WriteAllText(file, "<RecentHardware>" + string.Concat(items.Select(item => string.Format(
                "<PlatformRegisterInfo><Name>{0}</Name><PlatformType>{1}</PlatformType><IsPeripheral>{2}</IsPeripheral></PlatformRegisterInfo>",
                item.Name, item.PlatformType, item.IsPeripheral.ToString().ToLower()))) + "</RecentHardware>");
        }

        [RetryFact]
        public void ClientsSubscribeAndUnsubscribe()
        {
            this.Subscription.Unsubscribe(this.token);
            // Unsubscribing a second time with the same token fails, and the fault's message says
            // the client is not registered.
            Assert.Contains("not registered", Assert.Throws<FaultException<SubscriptionFault>>(() => this.Subscription.Unsubscribe(this.token)).Detail.Message);
        }

        [RetryFact]
        public void ItemsAreAddedUpdatedRemovedAndFiltered()
        {
            this.Manager.AddItems(this.token, new[] { Item("a", "T1"), Item("b", "T2"), Item("p", "T1", true) });
            Assert.Equal("a:T1,b:T2,p:T1*", Describe(this.Manager.GetItems(null, true)));
            // The second argument of GetItems decides whether peripherals are returned. The type
            // filter ["T1"] without peripherals therefore drops p, while the file still keeps all
            // three items.
            Assert.Equal("a:T1", Describe(this.Manager.GetItems(new[] { "T1" }, false)));
            Assert.Equal("a:T1,p:T1*", Describe(this.Manager.GetItems(new[] { "T1" }, true)));
            Assert.Equal("a:T1,b:T2,p:T1*", Describe(RecentHardwareFile));

            // UpdateItems changes a's type in place and ignores "unknown", which is not in the
            // list.
            this.Manager.UpdateItems(this.token, new[] { Item("a", "T2"), Item("unknown", "T2") });
            Assert.Equal("a:T2,b:T2", Describe(this.Manager.GetItems(new[] { "T2" }, true)));
            Assert.Equal("a:T2,b:T2,p:T1*", Describe(RecentHardwareFile));

            // Adding a name that is already listed replaces its type (b becomes T3) instead of
            // adding a second b.
            this.Manager.AddItems(this.token, new[] { Item("b", "T3") });
            // Removal matches by name alone, so the null type does not matter.
            this.Manager.RemoveItems(this.token, new[] { Item("a", null) });
            // An empty type array does not filter at all, and false still leaves out the
            // peripheral p, which the file keeps.
            Assert.Equal("b:T3", Describe(this.Manager.GetItems(new string[0], false)));
            Assert.Equal("b:T3,p:T1*", Describe(RecentHardwareFile));
        }

        [RetryFact]
        public void TheListIsLoadedFromItsFileAtTheStart()
        {
            this.Manager.AddItems(this.token, new[] { Item("a", "T1") });
            // The file written before the restart survives it, because only the test's constructor
            // deletes the file, and the new program loads it.
            Restart();
            Assert.Equal("a:T1", Describe(this.Manager.GetItems(null, true)));
        }

        [RetryFact]
        public void TheListIsSerializedAndDeserialized()
        {
            string path = Path.GetTempFileName();
            this.Manager.AddItems(this.token, new[] { Item("a", "T1") });
            this.Manager.Serialize(path);
            Assert.Equal("a:T1", Describe(path));

            // Deserialize replaces the whole list, so a is gone, and it also rewrites the
            // program's own list file.
            Edit(path, Item("z", "T9", true));
            this.Manager.Deserialize(path);
            Assert.Equal("z:T9*", Describe(this.Manager.GetItems(null, true)));
            Assert.Equal("z:T9*", Describe(RecentHardwareFile));

            // A path inside a folder that does not exist makes both calls fail, and each fault's
            // message names the path.
            string missing = Path.Combine(path + ".missing", "list.xml");
            Assert.Contains(missing, Assert.Throws<FaultException<RecentHardwareFault>>(() => this.Manager.Serialize(missing)).Detail.Message);
            Assert.Contains(missing, Assert.Throws<FaultException<RecentHardwareFault>>(() => this.Manager.Deserialize(missing)).Detail.Message);
            File.Delete(path);
        }

        [RetryFact]
        public void AnOutsideEditIsPublishedDuringActivity9()
        {
            TestClient watcher = Client("W", 8745, AddressHelper.EnpointAddressType.ActivityManagerService);
            Channel<IPmServiceSubscription>(AddressHelper.ActivityManagerSubscriptionAddress).Subscribe(watcher.Info);
            this.Manager.AddItems(this.token, new[] { Item("a", "T1"), Item("b", "T1") });

            // One outside edit adds c, changes a's type and removes b. It reaches C as a single
            // callback, and the watcher sees the activity start and complete around it.
            Edit(RecentHardwareFile, Item("a", "T2"), Item("c", "T1"));
            Assert.Equal("added c; changed a; removed b", this.client.Next());
            Assert.Equal(new[] { "ActivityStarting 9", "ActivityCompleted 9" }, new[] { watcher.Next(), watcher.Next() });
            Assert.Equal("a:T2,c:T1", Describe(this.Manager.GetItems(null, true)));
        }

        [RetryFact]
        public void AnOutsideEditIsPublishedWhenTheSubscriptionToTheActivityManagerFailed()
        {
            Stop();
            // Holding the recent hardware manager's callback port makes the program's subscription
            // to the activity manager fail at start, which the empty client list confirms.
            TcpListener callbackPort = new TcpListener(IPAddress.Any, new System.Uri(AddressHelper.RecentHardwareManagerCallbackAddress).Port);
            callbackPort.Start();
            try
            {
                Start();
            }
            finally
            {
                callbackPort.Stop();
            }
            Assert.Empty(Channel<IActivityManager>(AddressHelper.ActivityManagerAddress).GetClients());

            // The restarted program has no subscribers, so C subscribes again. An edit is still
            // published without the activity manager, and empty change lists show as blank names.
            this.Subscription.Subscribe(this.client.Info);
            Edit(RecentHardwareFile, Item("a", "T1"));
            Assert.Equal("added a; changed ; removed ", this.client.Next());
        }

        [RetryFact]
        public void AnOutsideEditWhileAnotherActivityRunsIsNotPublished()
        {
            TestClient other = Client("O", 8745, AddressHelper.EnpointAddressType.ActivityManagerService);
            ClientToken owner = Channel<IPmServiceSubscription>(AddressHelper.ActivityManagerSubscriptionAddress).Subscribe(other.Info);
            IActivityManager activityManager = Channel<IActivityManager>(AddressHelper.ActivityManagerAddress);
            // Client O requests and starts the update activity, so the program cannot run its own.
            ActivityToken activity = activityManager.RequestActivity(owner, new ActivityInfo { ID = (int)Activity.UpdateRecentHardware });
            activityManager.StartActivity(activity);

            Edit(RecentHardwareFile, Item("a", "T1"));
            // Next waits 3 seconds for a callback, and null means the edit made while O's activity
            // ran was not published.
            Assert.Null(this.client.Next(3000));

            activityManager.CompleteActivity(activity);
            Edit(RecentHardwareFile, Item("a", "T1"), Item("b", "T1"));
            // After completion, a is reported as added again together with b, so the skipped edit
            // never reached the list.
            Assert.Equal("added a,b; changed ; removed ", this.client.Next());
        }
    }
}
