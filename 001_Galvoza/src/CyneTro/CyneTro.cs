#region Base

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;

using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Galvoza.Core.Utilities;

using CyneTro.Logging;
using CyneTro.Messaging;
#endregion

namespace CyneTro {
    /// <summary>
    /// Static entry point. Initialise must succeed before any send or query; until then CheckInit
    /// throws. Every request goes through the MessageManager singleton on port 52055.
    /// </summary>
    public static class CyneTro {

        #region Data Members
        /// <summary>
        /// Units already reported since the last Discover, keyed by MAC string. This stops a unit
        /// that answers more than once from being reported twice.
        /// </summary>
        private static Dictionary<string, DiscoveredEventArgs> sm_discoUnits;

        // Dispatch handlers
        private static EventHandler<DiscoveredEventArgs> sm_discoHandler;
        /// <summary>
        /// These delegate instances are kept so Shutdown can detach the same instances it attached
        /// to the manager.
        /// </summary>
        private static EventHandler<AliveEventArgs> sm_aliveHandler;
        private static EventHandler<EventEventArgs> sm_eventHandler;

        // the library logger
        private static ILogger sm_logger;
        #endregion

        #region Events

        /// <summary>
        /// Client subscriptions are kept apart from the manager's events, so clients only see what
        /// the filtering handlers pass on.
        /// </summary>
        public static event EventHandler<DiscoveredEventArgs> Discovered {
            add {
                sm_discoClients += value;
            }
            remove {
                sm_discoClients -= value;
            }
        }
        private static EventHandler<DiscoveredEventArgs> sm_discoClients;

        public static event EventHandler<AliveEventArgs> AliveNotify {
            add {
                sm_aliveClients += value;
            }
            remove {
                sm_aliveClients -= value;
            }
        }
        private static EventHandler<AliveEventArgs> sm_aliveClients;

        public static event EventHandler<EventEventArgs> EventNotify {
            add {
                sm_eventClients += value;
            }
            remove {
                sm_eventClients -= value;
            }
        }
        private static EventHandler<EventEventArgs> sm_eventClients;
        #endregion

        #region Properties
        /// <summary>
        /// Read without the lock. A caller that tests this and then calls in can still race with a
        /// concurrent Shutdown.
        /// </summary>
        public static bool IsInitialised {
            get {
                return sm_initialised;
            }
        }
        #endregion

        #region Public Members
        /// <summary>
        /// Initialises the API or throws an exception if a failure occurs.
        /// Note: multiple calls to Initialise will have no effect once initialised.
        /// </summary>
        public static void Initialise() {
            // check we have not already been initialised
#region Lock and Initialised check
            lock (sm_lock) {
                // The check and the set are done under one lock, so only one caller goes on to
                // attach handlers. A second caller returns at once, even if the first has not
                // finished setting up.
                if (sm_initialised) {
                    return;
                }
                // The flag is set before setup is done. If setup below throws, it is cleared
                // again, so a later Initialise call tries once more.
                sm_initialised = true;
            }
#endregion

            try {
                // if there is no logger set one
                if (sm_logger == null) {
                    // The logger is only created when none exists, so a logger set up earlier through
                    // InitailiseLogging is kept.
                    sm_logger = LogController.GetLogger("CyneTro");
                    LOG.SetLogger(sm_logger);
                }

                // Get the message manager
                MessageManager man = MessageManager.GetInstance();
                // Setup Handlers
                sm_discoUnits = new Dictionary<string, DiscoveredEventArgs>();
                // The cache is created before the handlers are attached. A discovery reply that
                // arrives at once then finds a dictionary ready to use.
                sm_discoHandler = new EventHandler<DiscoveredEventArgs>(man_Discovered);
                man.Discovered += sm_discoHandler;
                sm_aliveHandler = new EventHandler<AliveEventArgs>(man_Alive);
                man.Alive += sm_aliveHandler;
                sm_eventHandler = new EventHandler<EventEventArgs>(man_Event);
                man.Event += sm_eventHandler;
            } catch {
                lock (sm_lock) {
                    sm_initialised = false;
                }
                throw;
            }
        }

        /// <summary>
        /// Sets up logging without starting the messaging. It can be called before Initialise,
        /// which then keeps this logger.
        /// </summary>
        public static void InitailiseLogging() {
            if (sm_logger == null) {
                sm_logger = LogController.GetLogger("CyneTro");
                LOG.SetLogger(sm_logger);
            }
        }

        /// <summary>
        /// Discovery notify handler that filters discovered units and dispatches
        /// on to client listeners. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void man_Discovered(object sender, DiscoveredEventArgs e) {

            // get key by converting MAC to string
            string key = BitConverter.ToString(e.MACAddress);

#region Lock and filter
            // Client handlers run while sm_lock is held. Until they return, other threads block in
            // GetSequence, Discover and Initialise. The same thread can call back in, because lock
            // is re-entrant.
            lock(sm_lock) {
                // The key is BitConverter's hyphenated hex form of the MAC, e.g.
                // "00-1A-2B-3C-4D-5E". Two replies with the same MAC bytes always map to the same
                // key.
                if(!sm_discoUnits.ContainsKey(key)) {
                    // not there so add
                    sm_discoUnits[key] = e;
                    // Dispatch to clients
                    if(sm_discoClients != null) {
                        // The sender is passed as null, so clients must use the event args to tell
                        // units apart.
                        sm_discoClients(null, e);
                    }
                }
                // was there do not dispatch
            }
#endregion 
        }

        /// <summary>
        /// Alive notify handler that dispatches straight to listeners
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void man_Alive(object sender, AliveEventArgs e) {
            // Dispatch to clients
            if(sm_aliveClients != null) {
                // Alive replies are not de-duplicated. Each one reaches clients.
                sm_aliveClients(null, e);
            }
        }
        /// <summary>
        /// Events notify handler that dispatches straight to listeners
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void man_Event(object sender, EventEventArgs e) {
            // Dispatch to clients
            if (sm_eventClients != null) {
                sm_eventClients(null, e);
            }
        }
        /// <summary>
        /// Cleans up internal resources as we are shutting down.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        public static void Shutdown() {

#region Check I'm running and stick a stake through me
            // The flag is only checked here and cleared after the manager is disposed. Two
            // concurrent Shutdown calls can both get past this check.
            lock (sm_lock) {
                if (!sm_initialised) {
                    return;
                }
            }
#endregion

            // Get the message manager
            MessageManager man = MessageManager.GetInstance();
            // Detach Handlers
            man.Discovered -= sm_discoHandler;
            man.Alive -= sm_aliveHandler;
            man.Event -= sm_eventHandler;

            // Dispose the manager
            ((IDisposable)man).Dispose();

            // no longer running
            lock (sm_lock) {
                // Cleared last, so CheckInit keeps passing while the manager is being disposed.
                sm_initialised = false;
            }

        }

        /// <summary>
        /// Sets the device security token before initialisation. Used to access secure devices.
        /// Can be called is order to store the device security token in the local cache
        /// then can connect to devices with a different token or set of tokens.
        /// </summary>
        /// <param name="token">the token to register</param>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "CyneTro.SerialNumberHash", Justification = "just ignore for now")]
        public static void SetSecurityToken(string token) {
            // get the manager
            MessageManager man = MessageManager.GetInstance();

            // The token is handed straight to the manager. It can be called whether or not the
            // library is initialised.
            man.SetToken(token);
        }

        /// <summary>
        /// Gives the next transaction sequence number in a thread safe way.
        /// </summary>
        /// <returns>the transaction number</returns>
        private static ushort GetSequence() {
            // The counter starts at 1 and is incremented before it is read, so the first id issued
            // is 2. After 65535 the unchecked ushort wraps to 0.
            #region Lock and get the next sequence number
            lock(sm_lock) {
                // post increment the sequence
                sm_sequence++;
                // The value is read inside the same lock as the increment, so concurrent callers
                // never get the same id from one pass.
                return sm_sequence;
            }
            #endregion
        }

        /// <summary>
        /// Multicasts an alive message to the high level multicast address
        /// </summary>
        public static void Alive() {
            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPAlive msg = new RLCPAlive(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT);
            // send
            man.Send(msg);
        }

        /// <summary>
        /// Same as Alive(), but sent to one address on port 52055 instead of multicast. No reply
        /// callback is registered.
        /// </summary>
        public static void Alive(string dest) {
            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPAlive msg = new RLCPAlive(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT);
            // send
            man.Send(new NetNode(dest, MessageManager.DEFAULT_PORT), msg, null);
        }

        /// <summary>
        /// Discovery multicasts a Discovery message to the high level multicast address and clears
        /// the cache of discovered units. The API will then raise discovery events for any responses.
        /// This will happen for each Discover call. Each device is reported once per discovery.
        /// </summary>
        public static void Discover() {
            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPDiscover msg = new RLCPDiscover(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT);

            // clear the dictionary
            #region Lock and Clear discovery cache
            lock(sm_lock) {
                // The cache is cleared before the request goes out. Replies to this Discover are
                // then reported again even if the unit was seen earlier.
                sm_discoUnits.Clear();
            }
            #endregion

            // send
            man.Send(msg);
        }

        /// <summary>
        /// Blocks the calling thread until the manager runs the callback. Returns null if the reply
        /// is not an RLCPGetStatusReply.
        /// </summary>
        public static RTStatus GetStatus(string addr) {
            // check we are running
            CheckInit();
            LOG.DEBUG("GetStatus called : {0}", addr);
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // create the reply
            RTStatus reply = null;
            // create a wait handle
            ManualResetEventSlim wait = new ManualResetEventSlim(false, 1);

            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPGetStatus msg = new RLCPGetStatus(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT);

            // send it ...
            man.Send(new NetNode(addr, MessageManager.DEFAULT_PORT), msg, new MessageCallback((mess) => {
                // Runs on the manager's thread, not the caller's. reply is written here and read
                // after Wait returns.
                LOG.DEBUG("GetStatus Replay : {0}", addr);
                // If the reply is of another type, the cast yields null and the property access
                // throws. The catch still releases the waiter, so the caller gets null instead of
                // hanging.
                try {
                    // cast it
                    RLCPGetStatusReply rep = mess as RLCPGetStatusReply;
                    // create a new reply
                    reply = new RTStatus(rep.Power, rep.VoltageStatus, rep.LEDStatus);
                    // Set only after reply is assigned, so the caller never sees a half-built
                    // result.
                    wait.Set();
                } catch {
                    // must be error, we aint using it
                    wait.Set();
                }
            }));

            // wait
            wait.Wait();
            // null means the reply could not be read as a status reply.
            return reply;
        }

        /// <summary>
        /// Blocking single-parameter read. The display text comes from ToDisply, and the data type
        /// is the runtime type of the value the unit returned.
        /// </summary>
        public static RTParam GetParam(string name, string addr) {

            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // create the reply
            RTParam reply = null;
            // create a wait handle
            ManualResetEventSlim wait = new ManualResetEventSlim();

            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPGetParam msg = new RLCPGetParam(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT, name);

            // send it ...
            man.Send(new NetNode(addr, MessageManager.DEFAULT_PORT), msg, new MessageCallback((mess) => {
                // A wrong reply type or a null Value throws in here. The catch leaves reply null
                // and still wakes the caller.
                try {
                    // cast it
                    RLCPGetParamReply rep = mess as RLCPGetParamReply;
                    // create a new reply
                    reply = new RTParam(rep.Value.GetType(), rep.Name, RTConst.PARAMS.ToDisply(rep.Name), rep.Value);
                    wait.Set();
                } catch {
                    // must be error, we aint using it
                    wait.Set();
                }
            }));

            // wait
            wait.Wait();
            return reply;

        }

        /// <summary>
        /// One blocking round trip per name from ToList, done in turn: 28 requests for the names
        /// defined below.
        /// </summary>
        public static List<RTParam> GetParams(string addr) {

            // check we are running
            CheckInit();

            // create params list
            List<RTParam> param = new List<RTParam>();
            // assuming we have connected ok!
            // loop around defined params
            foreach(string p in RTConst.PARAMS.ToList()) {
                // Writes each name to standard output, separate from the library logger.
                Console.WriteLine(p);
                // GetParam can return null, so the list may hold null entries. There is always one
                // entry per name, in ToList order.
                param.Add(GetParam(p, addr));
            }
            // now return list
            return param;
        }

        /// <summary>
        /// The result defaults to Failure, so a reply of the wrong type counts as false, the same
        /// as a refusal.
        /// </summary>
        public static bool SetParam(string addr, RTParam prm) {

            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // create the result
            RLCPResult result = RLCPResult.Failure;
            // create a wait handle
            ManualResetEventSlim wait = new ManualResetEventSlim();

            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPSetParam msg = new RLCPSetParam(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT, prm.Name, prm.Value);

            // send it ...
            man.Send(new NetNode(addr, MessageManager.DEFAULT_PORT), msg, new MessageCallback((mess) => {
                // Runs on the manager's callback thread. Any exception here leaves result at
                // Failure.
                try {
                    // cast it
                    RLCPSetParamReply rep = mess as RLCPSetParamReply;
                    // create a new reply
                    result = rep.Result;
                    wait.Set();
                } catch {
                    // must be error, we aint using it
                    wait.Set();
                }
            }));

            // wait
            wait.Wait();
            // Anything other than Success, including a missing result, returns false.
            return result == RLCPResult.Success;

        }
        /// <summary>
        /// Generic control request. func, state, x, y and data are passed through unchanged. Only
        /// an RLCPControlReply with Success gives true.
        /// </summary>
        public static bool Control(string addr, RLCPFunction func, RLCPState state, uint x, uint y, byte[] data) {

            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // create the result
            RLCPResult result = RLCPResult.Failure;
            // create a wait handle
            ManualResetEventSlim wait = new ManualResetEventSlim();

            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPControl msg = new RLCPControl(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT, func, state, x, y, data);

            // send it ...
            man.Send(new NetNode(addr, MessageManager.DEFAULT_PORT), msg, new MessageCallback((mess) => {
                try {
                    // cast it
                    RLCPControlReply rep = mess as RLCPControlReply;
                    // create a new reply
                    result = rep.Result;
                    wait.Set();
                } catch {
                    // must be error, we aint using it
                    wait.Set();
                }
            }));

            // wait
            wait.Wait();
            return result == RLCPResult.Success;
        }

        /// <summary>
        /// Light control. The light, relay, deterrent and boost requests all expect an
        /// RLCPControlReply. Any other reply type reads as failure.
        /// </summary>
        public static bool ControlLight(string addr, RLCPState state, byte power, uint time, bool revert) {

            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // create the result
            RLCPResult result = RLCPResult.Failure;
            // create a wait handle
            ManualResetEventSlim wait = new ManualResetEventSlim();

            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPLightControl msg = new RLCPLightControl(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT, state, power, time, revert);

            // send it ...
            man.Send(new NetNode(addr, MessageManager.DEFAULT_PORT), msg, new MessageCallback((mess) => {
                try {
                    // cast it
                    RLCPControlReply rep = mess as RLCPControlReply;
                    // create a new reply
                    result = rep.Result;
                    wait.Set();
                } catch {
                    // must be error, we aint using it
                    wait.Set();
                }
            }));

            // wait
            wait.Wait();
            return result == RLCPResult.Success;
        }

        /// <summary>
        /// Relay on or off for time. The units of time are whatever RLCPRelayControl sends; nothing
        /// is converted here.
        /// </summary>
        public static bool ControlRelay(string addr, RLCPState state, uint time) {

            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // create the result
            RLCPResult result = RLCPResult.Failure;
            // create a wait handle
            ManualResetEventSlim wait = new ManualResetEventSlim();

            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPRelayControl msg = new RLCPRelayControl(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT, state, time);

            // send it ...
            man.Send(new NetNode(addr, MessageManager.DEFAULT_PORT), msg, new MessageCallback((mess) => {
                try {
                    // cast it
                    RLCPControlReply rep = mess as RLCPControlReply;
                    // create a new reply
                    result = rep.Result;
                    wait.Set();
                } catch {
                    // must be error, we aint using it
                    wait.Set();
                }
            }));

            // wait
            wait.Wait();
            return result == RLCPResult.Success;
        }

        /// <summary>
        /// Deterrent control. mode and speed are passed through to the message as given.
        /// </summary>
        public static bool ControlDeterrent(string addr, RLCPState state, uint time, bool revert, DeterMode mode, DeterSpeed speed) {
            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // create the result
            RLCPResult result = RLCPResult.Failure;
            // create a wait handle
            ManualResetEventSlim wait = new ManualResetEventSlim();

            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPDeterControl msg = new RLCPDeterControl(id, 
                NetNode.LocalIPv4Address, 
                MessageManager.DEFAULT_PORT, 
                state, 
                time, 
                revert, 
                mode, 
                speed);

            // send it ...
            man.Send(new NetNode(addr, MessageManager.DEFAULT_PORT), msg, new MessageCallback((mess) => {
                try {
                    // cast it
                    RLCPControlReply rep = mess as RLCPControlReply;
                    // create a new reply
                    result = rep.Result;
                    wait.Set();
                } catch {
                    // must be error, we aint using it
                    wait.Set();
                }
            }));

            // wait
            wait.Wait();
            return result == RLCPResult.Success;
        }

        /// <summary>
        /// Boost takes no settings beyond the address, so only the device's own defaults apply.
        /// </summary>
        public static bool ControlBoost(string addr) {

            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // create the result
            RLCPResult result = RLCPResult.Failure;
            // create a wait handle
            ManualResetEventSlim wait = new ManualResetEventSlim();

            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPBoostControl msg = new RLCPBoostControl(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT);

            // send it ...
            man.Send(new NetNode(addr, MessageManager.DEFAULT_PORT), msg, new MessageCallback((mess) => {
                try {
                    // cast it
                    RLCPControlReply rep = mess as RLCPControlReply;
                    // create a new reply
                    result = rep.Result;
                    wait.Set();
                } catch {
                    // must be error, we aint using it
                    wait.Set();
                }
            }));

            // wait
            wait.Wait();
            return result == RLCPResult.Success;
        }

        /// <summary>
        /// Sent with no callback and not to one address: the unit is chosen by MAC inside the
        /// message. So there is no confirmation, and the old address is not needed.
        /// </summary>
        public static void NetConfig(byte[] mac, IPAddress newAddr, IPAddress newMask, IPAddress newGateway, bool dhcp) {
            // check we are running
            CheckInit();
            // get the message manager
            MessageManager man = MessageManager.GetInstance();
            // get the netid
            ushort id = GetSequence();
            // create the message
            RLCPNetConfig msg = new RLCPNetConfig(id, NetNode.LocalIPv4Address, MessageManager.DEFAULT_PORT, mac, newAddr, newMask, newGateway, dhcp);

            // send
            man.Send(msg);
        }

        #endregion

        #region Private Members
        /// <summary>
        /// Checks the unlocked flag through IsInitialised.
        /// </summary>
        private static void CheckInit() {
            if (!IsInitialised)
                throw new Exception("Library needs initialized before use!");
        }
        #endregion

        #region Data Members
        /// <summary>
        /// Written only under sm_lock. IsInitialised reads it without the lock.
        /// </summary>
        private static bool sm_initialised = false;
        private static Object sm_lock = new Object();
        // Per connection sequence generator {just incrementing for now!}
        private static ushort sm_sequence = 1;
        #endregion


    }

    /// <summary>
    /// A holder for constant parameter names. The private constructors stop it being created.
    /// </summary>
    public class RTConst {
        private RTConst() { }

        /// <summary>
        /// Each public name must have an internal DISPLAY_ twin for ToDisply to find a label.
        /// Without one, ToDisply falls back to the raw name.
        /// </summary>
        public class PARAMS : Object {
            private PARAMS() { }

            public const string NET_ADDR = "NET_ADDR";
            public const string NET_SUBNET = "NET_SUBNET";
            public const string NET_GATEWAY = "NET_GATEWAY";
            public const string NET_DHCP = "NET_DHCP";
            public const string NET_PORT = "NET_PORT";
            public const string NET_MCAST = "NET_MCAST";

            public const string DEV_FIRMWARE = "DEV_FIRMWARE";
            public const string DEV_UPTIME = "DEV_UPTIME";
            public const string DEV_NODENAME = "DEV_NODENAME";
            public const string DEV_GROUPNAME = "DEV_GROUPNAME";
            public const string DEV_LOCALTRIG = "DEV_LOCALTRIG";
            public const string DEV_TOKEN = "DEV_TOKEN";

            public const string MAN_MODE = "MAN_MODE";
            public const string MAN_POWER = "MAN_POWER";
            public const string MAN_DURATION = "MAN_DURATION";
            public const string MAN_SOFTSTART = "MAN_SOFTSTART";

            public const string PC_MODE = "PC_MODE";
            public const string PC_POWER = "PC_POWER";
            public const string PC_DURATION = "PC_DURATION";
            public const string PC_SOFTSTART = "PC_SOFTSTART";

            public const string TEL_MODE = "TEL_MODE";
            public const string TEL_POWER = "TEL_POWER";
            public const string TEL_DURATION = "TEL_DURATION";
            public const string TEL_SOFTSTART = "TEL_SOFTSTART";

            public const string GRP_MODE = "GRP_MODE";
            public const string GRP_POWER = "GRP_POWER";
            public const string GRP_DURATION = "GRP_DURATION";
            public const string GRP_SOFTSTART = "GRP_SOFTSTART";

            /// <summary>
            /// These are internal, so ToList never picks them up. GetFields() with no flags returns
            /// public members only.
            /// </summary>
            internal const string DISPLAY_NET_ADDR = "Unit Address";
            internal const string DISPLAY_NET_SUBNET = "Unit Subnet";
            internal const string DISPLAY_NET_GATEWAY = "Unit Gateway";
            internal const string DISPLAY_NET_DHCP = "DHCP Enabled";
            internal const string DISPLAY_NET_PORT = "RLCP Network Port";
            internal const string DISPLAY_NET_MCAST = "Unit Multicast Address";

            internal const string DISPLAY_DEV_FIRMWARE = "Unit Firmware";
            internal const string DISPLAY_DEV_UPTIME = "Unit Uptime";
            internal const string DISPLAY_DEV_NODENAME = "Unit Name";
            internal const string DISPLAY_DEV_GROUPNAME = "Unit Group";
            internal const string DISPLAY_DEV_LOCALTRIG = "Local Trigger";
            internal const string DISPLAY_DEV_TOKEN = "Security Token";

            internal const string DISPLAY_MAN_MODE = "Manual Mode";
            internal const string DISPLAY_MAN_POWER = "Manual Power";
            internal const string DISPLAY_MAN_DURATION = "Manual Duration";
            internal const string DISPLAY_MAN_SOFTSTART = "Manual Soft Start";

            internal const string DISPLAY_PC_MODE = "Photocell Mode";
            internal const string DISPLAY_PC_POWER = "Photocell Power";
            internal const string DISPLAY_PC_DURATION = "Photocell Duration";
            internal const string DISPLAY_PC_SOFTSTART = "Photocell Soft Start";

            internal const string DISPLAY_TEL_MODE = "Telemetry Mode";
            internal const string DISPLAY_TEL_POWER = "Telemetry Power";
            internal const string DISPLAY_TEL_DURATION = "Telemetry Duration";
            internal const string DISPLAY_TEL_SOFTSTART = "Telemetry Soft Start";

            internal const string DISPLAY_GRP_MODE = "Group Mode";
            internal const string DISPLAY_GRP_POWER = "Group Power";
            internal const string DISPLAY_GRP_DURATION = "Group Duration";
            internal const string DISPLAY_GRP_SOFTSTART = "Group Soft Start";

            /// <summary>
            /// Builds the list from the public const fields, so a new public constant here is read
            /// by GetParams automatically.
            /// </summary>
            public static List<string> ToList() {
                List<string> p = new List<string>();
                // IsLiteral keeps only const fields. The DISPLAY_ test also excludes a label if
                // one were ever made public.
                foreach(var fi in typeof(PARAMS).GetFields().Where(f => f.IsLiteral && !f.Name.StartsWith("DISPLAY_"))) {
                    p.Add(fi.GetRawConstantValue().ToString());
                }
                return p;
            }

            /// <summary>
            /// Maps e.g. "PC_POWER" to the field DISPLAY_PC_POWER and returns "Photocell Power".
            /// Unknown or null names return prm unchanged.
            /// </summary>
            public static string ToDisply(string prm) {
                string displayName = string.Format("DISPLAY_{0}", prm);
                // NonPublic is needed because the DISPLAY_ fields are internal. Where returns an
                // empty array rather than null, so the length test is what matters.
                var disp = typeof(PARAMS).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Where(f => f.Name == displayName).ToArray();
                if(disp != null && disp.Length > 0) {
                    return disp[0].GetRawConstantValue().ToString();
                } else {
                    return prm;
                }
            }
        }
    }

    /// <summary>
    /// A single parameter as read from a unit. Editable defaults to false unless the five-argument
    /// constructor is used.
    /// </summary>
    public class RTParam {

        private Type m_type;
        private string m_name;
        private string m_display;
        private object m_value;
        private bool m_editable;

        public string Name {
            get {
                return m_name;
            }
            set {
                m_name = value;
            }
        }
        public string Display {
            get {
                return m_display;
            }
            set {
                m_display = value;
            }
        }
        public object Value {
            get {
                return m_value;
            }
            set {
                m_value = value;
            }
        }
        public Type DataType {
            get {
                return m_type;
            }
            set {
                m_type = value;
            }
        }
        public bool Editable {
            get {
                return m_editable;
            }
            set {
                m_editable = value;
            }
        }


        public RTParam(Type type, string name, string display, object val) {
            m_type = type;
            m_name = name;
            m_display = display;
            m_value = val;
            m_editable = false;
        }

        public RTParam(Type type, string name, string display, object val, bool editable) {
            m_type = type;
            m_name = name;
            m_display = display;
            m_value = val;
            m_editable = editable;
        }

        /// <summary>
        /// Address and uptime parameters are expected to hold a boxed int. Any other boxed type
        /// makes the cast throw InvalidCastException.
        /// </summary>
        public override string ToString() {
            switch(m_name) {
                case RTConst.PARAMS.NET_ADDR:
                case RTConst.PARAMS.NET_GATEWAY:
                case RTConst.PARAMS.NET_SUBNET:
                    byte[] ip4 = new byte[8];
                    Array.Copy(BitConverter.GetBytes((int)m_value),0,ip4,0,4);
                    long l1 = BitConverter.ToInt64(ip4,0);
                    return new System.Net.IPAddress(l1).ToString();
                // Same conversion as the other address fields.
                case RTConst.PARAMS.NET_MCAST:
                    byte[] ip = new byte[8];
                    Array.Copy(BitConverter.GetBytes((int)m_value), 0, ip, 0, 4);
                    long l = BitConverter.ToInt64(ip, 0);
                    return new System.Net.IPAddress(l).ToString();
                case RTConst.PARAMS.DEV_UPTIME:
                    // Seconds as days, hours and minutes: 93784 seconds prints "1d, 2h, 3m".
                    // Leftover seconds are dropped.
                    var ts = TimeSpan.FromSeconds((int)m_value);
                    return ts.ToString(@"d'd, 'h'h, 'm'm'");
            }
            // A null value throws NullReferenceException here.
            return m_value.ToString();
        }
    }

    /// <summary>
    /// Status snapshot. The internal constructor means only the library builds one, from a status
    /// reply.
    /// </summary>
    public class RTStatus {

        private uint m_power;
        private bool m_volt;
        private bool m_led;

        public uint Power {
            get {
                return m_power;
            }
            set {
                m_power = value;
            }
        }
        public bool VoltageStatus {
            get {
                return m_volt;
            }
            set {
                m_volt = value;
            }
        }
        public bool LEDStatus {
            get {
                return m_led;
            }
            set {
                m_led = value;
            }
        }

        internal RTStatus(uint power, bool voltStatus, bool ledStatus) {
            m_power = power;
            m_volt = voltStatus;
            m_led = ledStatus;
        }

    }
}
