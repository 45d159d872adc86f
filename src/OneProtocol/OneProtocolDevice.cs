/*
 * Keeps a protocol device in sync with its host: it tracks whether the device answers (the
 * handshake), caches the device's data descriptors by name, and offers typed reads and writes plus
 * self-test routines that report results as trace messages. FillDescriptors must run first,
 * because the name lookups, ReadAllData and every Validate method work from the descriptor map it
 * fills. A one-shot timer drives HandshakePing, which raises Initialized and HandshakeChanged when
 * the answer flips. The descriptor methods share one lock on the instance, and the validation
 * methods send raw commands and parse replies field by field, tracing each step.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.IO;

namespace ONE.OneProtocol
{
    public class OneProtocolDevice : OneProtocol
    {
        #region Published Interface

        /// <summary>
        /// Raised from HandshakePing with the new state, so with AutoHandshake on it runs on the
        /// timer's thread-pool thread, not the caller's.
        /// </summary>
        public delegate void HandshakeChangedHandler(bool handshaked);
        public event HandshakeChangedHandler HandshakeChanged;

        /// <summary>
        /// Raised on a false-to-true handshake transition, after Initialize has run but before
        /// Handshaked is set to true.
        /// </summary>
        public delegate void InitializedHandler();
        public event InitializedHandler Initialized;

        private bool handshaked;
        /// <summary>
        /// Number of ping attempts EstablishHandshake makes, 10 by default.
        /// </summary>
        private int handhakeRetryCount;
        /// <summary>
        /// Passed to Delay before every attempt in EstablishHandshake, 20 by default.
        /// </summary>
        private int handhakeRetryDelay;
        private Dictionary<string, Descriptor> descriptorMap;
        /// <summary>
        /// The requested on/off state, which HandshakeTimerElapsed reads to decide whether to
        /// restart the timer after a tick.
        /// </summary>
        private bool autoHandshake;

        public bool Handshaked
        {
            get
            {
                return handshaked;
            }
            protected set
            {
                handshaked = value;
            }
        }

        public int HandhakeRetryCount
        {
            get
            {
                return handhakeRetryCount;
            }
            set
            {
                handhakeRetryCount = value;
            }
        }

        public int HandhakeRetryDelay
        {
            get
            {
                return handhakeRetryDelay;
            }
            set
            {
                handhakeRetryDelay = value;
            }
        }

        public Dictionary<string, Descriptor> DescriptorMap
        {
            get
            {
                return descriptorMap;
            }
            protected set
            {
                descriptorMap = value;
            }
        }

        /// <summary>
        /// Passes straight through to the timer, in milliseconds, and sets the gap between one
        /// ping's end and the next ping's start.
        /// </summary>
        public double HandshakeInterval
        {
            get
            {
                return handshakeTimer.Interval;
            }
            set
            {
                handshakeTimer.Interval = value;
            }
        }

        public bool AutoHandshake
        {
            // Reports the timer's own Enabled flag rather than the autoHandshake field.
            get
            {
                return handshakeTimer.Enabled;
            }
            set
            {
                // The field is set before the timer is touched, so switching off also keeps a tick
                // that is already running from restarting the timer.
                autoHandshake = value;
                handshakeTimer.Enabled = value; 
            }
        }
        #endregion

        #region Inherited Functions

        public OneProtocolDevice() : base()
        {
            DescriptorMap = new Dictionary<string, Descriptor>();
            Handshaked = false;

            // The timer is one-shot (AutoReset false) and HandshakeTimerElapsed restarts it in its
            // finally block while AutoHandshake is on, so a slow ping never overlaps the next tick;
            // the next ping starts 2000 ms after the previous one finished.
            handshakeTimer.Interval = 2000;
            handshakeTimer.AutoReset = false;
            handshakeTimer.Elapsed += new ElapsedEventHandler(HandshakeTimerElapsed);

            HandhakeRetryCount = 10;
            HandhakeRetryDelay = 20;
        }

        /// <summary>
        /// Stops automatic pings and releases the timer when the object is collected.
        /// </summary>
        ~OneProtocolDevice()
        {
            lock (this)
            {
                AutoHandshake = false;
                handshakeTimer.Dispose();
            }
        }

        #endregion




        #region register_access

        /// <summary>
        /// Fills the internal Descriptors dictionary with all data objects that will be 
        /// read from the device. To get all available descriptors this function must
        /// be called before reading or writing of any information.
        /// </summary>
        public void FillDescriptors()
        {
            // Holds the instance lock for the whole refill, so Descriptors and
            // FindDescriptorByName wait until the map is complete.
            lock (this)
            {
                Descriptor desc = null;

                // Cleared first, so descriptors from an earlier fill do not survive a refill.
                DescriptorMap.Clear();
                // No upper bound: the device marks the end of its list by answering an index with
                // an unexpected response, which ReadDescriptor reports as
                // ResponseOutOfExpectException.
                for (int i = 0; true; i++)
                {
                    try
                    {
                        desc = ReadDescriptor(i);

                        // A null descriptor is skipped, and the loop moves on to the next index.
                        if (desc != null)
                        {
                            // Dictionary.Add throws on a duplicate name. That exception is not
                            // caught, so it leaves the fill with the map holding only the
                            // descriptors read before it.
                            DescriptorMap.Add(desc.Name, desc);
                        }
                    }
                    catch (ResponseOutOfExpectException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the internal descriptor dictionary as a list.
        /// </summary>
        public List<Descriptor> Descriptors()
        {
            lock (this)
            {
                // Returns a copy taken under the lock, so callers can iterate it, even while
                // sending commands, without holding the lock while a refill changes the map.
                List<Descriptor> list = new List<Descriptor>();

                foreach (Descriptor desc in DescriptorMap.Values)
                {
                    list.Add(desc);
                }

                return list;
            }
        }

        /// <summary>
        /// Find descriptior by descriptor name.
        /// </summary>
        /// <param name="name">Desciptior name to find.</param>
        /// <returns>Device descriptor specified by name.</returns>
        public Descriptor FindDescriptorByName(string name)
        {
            // Locked like FillDescriptors and Descriptors, so a lookup waits for a refill to end.
            lock (this)
            {
                // A name that is not in the map throws DescriptorNameNotFoundException rather than
                // returning null, so the typed Read and Write methods fail at the lookup.
                if (DescriptorMap.ContainsKey(name))
                    return DescriptorMap[name];
                else
                    throw new DescriptorNameNotFoundException(string.Format("Descriptor '{0}' was not found.", name));
            }
        }

        /// <summary>
        /// Reads all available values from the device.
        /// </summary>
        public void ReadAllData()
        {
            // Iterates a snapshot outside the lock, so ReadData calls are not serialized against
            // lookups.
            foreach (Descriptor desc in Descriptors())
            {
                // Only descriptors whose flags include the READ bit are fetched, and write-only
                // ones are skipped.
                if ((desc.Flags & Descriptor.AccessFlags.READ) == Descriptor.AccessFlags.READ)
                {
                    ReadData(desc);
                }
            }
        }


        #endregion

        #region Handshake

        public bool HandshakePing()
        {
            try
            {
                // The argument is true only while no handshake is established.
                bool val = base.Ping(!handshaked);

                // Acts only on a change, so steady pings raise no events and repeat no
                // initialization.
                if (val != Handshaked)
                {
                    // Initialize runs before Handshaked is set. If Initialize or an Initialized
                    // handler throws, the catch returns false, Handshaked stays false, and the
                    // next tick tries the transition again.
                    if (val == true)
                    {
                        // initialize all objects
                        Initialize();

                        if (Initialized != null) Initialized();
                    }

                    // handshake state changed
                    Handshaked = val;
                    if (HandshakeChanged != null) HandshakeChanged(Handshaked);
                }

                return Handshaked;
            }
            catch (Exception)
            {
                // Any exception, including one from a handler, counts as a failed ping. Handshaked
                // is left as it was unless the exception came after the assignment.
                return false;
            }
        }
        

        #endregion

        #region Inherited function for caching

        public void WriteData(string name, object data)
        {
            Descriptor desc = FindDescriptorByName(name);

            // Sets the value at desc[0][0][0] and then sends the whole descriptor, so its other
            // values go to the device as they are currently cached.
            desc[0][0][0] = data;

            WriteData(desc);
        }

        public void WriteData(string name, int index, object data)
        {
            Descriptor desc = FindDescriptorByName(name);

            // Same as the overload above, but stores the value at desc[index][0][0].
            desc[index][0][0] = data;

            WriteData(desc);
        }

        public T ReadData<T>(string name)
        {
            Descriptor desc = FindDescriptorByName(name);

            // Refreshes the descriptor from the device before reading the cached value, so every
            // call costs a device round trip.
            ReadData(desc);

            // This is an unboxing cast, so T must match the stored type exactly: a boxed byte read
            // as int throws InvalidCastException.
            return (T)desc[0][0][0];
        }

        public T ReadData<T>(string name, int index)
        {
            Descriptor desc = FindDescriptorByName(name);

            ReadData(desc);

            return (T)desc[index][0][0];
        }


        #endregion

        #region Inheritable Interface

        public virtual bool EstablishHandshake()
        {
            TraceMessagePrivate(TraceType.Comment, "EstablishHandshake");

            // A running score instead of a success count. A failed ping lowers it, so earlier
            // failures must be paid back before two net successes count as a handshake.
            int expectedOk = 0;
            int retry;

            // Example with the default of 10 attempts: ok, ok gives 1, 2 and succeeds on attempt
            // 2, while fail, ok, ok, ok gives -1, 0, 1, 2 and succeeds on attempt 4. A count of 0
            // or less skips the loop and returns false.
            for (retry = 0; retry < HandhakeRetryCount; retry++)
            {
                Delay(HandhakeRetryDelay);

                bool response = Ping(true);
                if (response != true)
                {
                    // decrease expected ok
                    expectedOk--;
                }
                else
                {
                    expectedOk++;
                    if (expectedOk >= 2)
                    {
                        // Sets the state directly without calling Initialize or raising the
                        // events. A later HandshakePing that also gets true then sees no change
                        // and does not initialize.
                        Handshaked = true;

                        TraceMessagePrivate(TraceType.Comment, "EstablishHandshake: true");

                        return Handshaked;
                    }
                }
            }

            // failed
            Handshaked = false;

            TraceMessagePrivate(TraceType.Comment, "EstablishHandshake: false");

            return Handshaked;
        }

        #endregion

        #region Non-Inheritable Interface

        /// <summary>
        /// Created by the field initializer, so it already exists when the constructor sets its
        /// interval, mode and handler.
        /// </summary>
        private Timer handshakeTimer = new Timer();

        protected virtual void HandshakeTimerElapsed(object sender, EventArgs e)
        {
            // Debug.WriteLine calls are compiled only into DEBUG builds.
            System.Diagnostics.Debug.WriteLine("OneProtocolDevice.HandshakeTimerElapsed entered");

            try
            {
                // HandshakePing catches all exceptions itself and reports failure as false.
                HandshakePing();
            }
            catch (IOException)
            {
                System.Diagnostics.Debug.WriteLine("OneProtocolDevice.HandshakeTimerElapsed exception");
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("OneProtocolDevice.HandshakeTimerElapsed restarting timer");
                // Not restarted if AutoHandshake was switched off during the ping.
                if (autoHandshake)
                    handshakeTimer.Start();
            }

            System.Diagnostics.Debug.WriteLine("OneProtocolDevice.HandshakeTimerElapsed finished");
        }

        public void SetDescriptorMap(Dictionary<string, Descriptor> map)
        {
            // Replaces the map reference without taking the lock, so the caller's dictionary
            // becomes the live map and later changes to it show through.
            DescriptorMap = map;
        }
        #endregion

        #region C# Specific Validation Functions
        #region members
        public delegate void TraceMessageHandler(string message);
        public event TraceMessageHandler TraceMessage;

        /// <summary>
        /// When false, the Validate methods trace a failure and go on with the next step or
        /// descriptor. When true, most of them rethrow it.
        /// </summary>
        public bool TestStopOnError
        {
            get
            {
                return testStopOnError;
            }
            set
            {
                testStopOnError = value;
            }
        }
        #endregion
        #region public
        /// <summary>
        /// Throws, when stopping on error, if the device does not answer a ping. Otherwise the
        /// failure only appears in the trace.
        /// </summary>
        public void ValidatePing()
        {
            TraceMessagePrivate("Test Command Ping...");
            try
            {
                if (!Ping(true))
                    throw new ResponseOutOfExpectException("Ping failed.");
                TraceMessagePrivate("Test Command Ok...");
            }
            catch (ResponseOutOfExpectException e)
            {
                TraceMessagePrivate("Test Command falied.");

                if (TestStopOnError)
                {
                    // Rethrowing with "throw e" resets the stack trace.
                    throw e;
                }
            }
        }

        public void ValidateReadDescriptor()
        {
            TraceMessagePrivate("Test Command Read Descriptor...");


            // read descriptor command and response test.
            try
            {

                // Sends READ_DESC with no index. A ResponseOutOfExpectException is rethrown only
                // when stopping on error and the response was not a timeout, and any other
                // exception is traced as a timeout failure.
                SendCommand(Commands.READ_DESC);

                CheckResponse();
            }
            catch (ResponseOutOfExpectException rex)
            {
                if (Response != Responses.TIMEOUT && TestStopOnError == true)
                    throw rex;
            }
            catch
            {
                TraceMessagePrivate("Test command read descriptor timeout failed.");
            }

            // Walks descriptor indexes until the device answers with an unexpected response, and
            // INVALID_INDEX is reported as the expected end. A failure after the first ACK
            // continues with the next index, which first drains what is left of the reply.
            for (int index = 0; true; index++)
            {
                TraceMessagePrivate(string.Format("Test Command Read Descriptor {0}...", index));

                // READ DESCRIPTOR COMMAND
                try
                {
                    ClearRXBuffer();
                    SendCommand(Commands.READ_DESC, index);
                    CheckResponse();
                }
                catch (ResponseOutOfExpectException)
                {
                    if (Response == Responses.INVALID_INDEX)
                        TraceMessagePrivate("Test Command Read Descriptor Invalid Index Ok.");

                    break;
                }
                catch(Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read descriptor:{0} check first ACK failed.", index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }
                // READ ACCESS FLAGS
                try
                {
                    // The access flags, count, type, name and description are parsed only to check
                    // that the reply can be read in this order. Their values are discarded.
                    Descriptor.AccessFlags flags = (Descriptor.AccessFlags)ReadByte();
                }
                catch (Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read descriptor:{0} access flags failed.", index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }

                // READ COUNT
                try
                {
                    byte blockdatacount = ReadByte();
                }
                catch (Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read descriptor:{0} data count failed.", index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }

                // READ TYPE
                try
                {
                    string type = ReadString(255);

                    // A type string of odd length is reported as a failure, like a read error.
                    if (type.Length % 2 != 0)
                        throw new Exception(string.Format("Call ReadDescriptor index:{0} type string not multiple of 2.", index));
                }
                catch (Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read descriptor:{0} type string failed.", index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }
                // READ NAME
                try
                {
                    string name = ReadString(255);
                }
                catch (Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read descriptor:{0} name string failed.", index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }

                // READ DESCRIPTION
                try
                {
                    string description = ReadString(255);
                }
                catch (Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read descriptor:{0} description string failed.", index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }

                // READ LAST ACK
                try
                {
                    // A descriptor passes only if its closing acknowledgement also arrives after
                    // all five fields.
                    CheckResponse();
                }
                catch (Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read descriptor:{0} check last ACK failed.", index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }
                TraceMessagePrivate(string.Format("Test Command Read Descriptor {0} Ok.", index));
            }
        }
        public void ValidateReadData()
        {
            TraceMessagePrivate("Test Command Read Data...");

            // reading all values 
            foreach (Descriptor desc in Descriptors())
            {
                // cache existing data in descriptor object
                ReadData(desc);
            }

            // send read data command and fetch ack
            // with invalid index
            try
            {
                // READ_DATA is sent once without an index and once with 255. Each probe tolerates
                // a timeout and rethrows other unexpected responses only when stopping on error.
                SendCommand(Commands.READ_DATA);
                CheckResponse();
            }
            catch (ResponseOutOfExpectException ex)
            {
                if (Response != Responses.TIMEOUT && TestStopOnError == true)
                    throw ex;
            }
            catch
            {
                TraceMessagePrivate("Test command read data check first ACK timeout failed.");
            }

            // send read data command and fetch ack
            // with valid index
            try
            {
                SendCommand(Commands.READ_DATA, 255);
                CheckResponse();
            }
            catch(ResponseOutOfExpectException ex)
            {
                if (Response != Responses.TIMEOUT && TestStopOnError == true)
                    throw ex;
            }
            catch
            {
                TraceMessagePrivate("Test command read data check first ACK timeout failed.");
            }


            // reading all values 
            foreach (Descriptor desc in Descriptors())
            {
                // request one single descriptor, after draining what a failed one left unread
                try
                {
                    ClearRXBuffer();
                    SendCommand(Commands.READ_DATA, desc.Index);
                    CheckResponse();
                }
                catch
                {
                    TraceMessagePrivate("Test command read data check last ACK timeout failed.");
                    // Any failure to get the first acknowledgement ends the whole test, not just
                    // this descriptor, whatever TestStopOnError says.
                    return;
                }

                int collindex = 0;
                // Set when any block times out, and used only to hold back the Ok trace. Other
                // blocks and the closing acknowledgement are still read.
                bool blockfailed = false;

                // collindex and blockindex exist only to place a failure in the trace message.
                foreach (BlockCollection coll in desc)
                {
                    int blockindex = 0;

                    foreach (DescriptorBlock block in coll)
                    {
                        try
                        {
                            // Only ProtocolTimeoutException is handled per block. Any other
                            // exception leaves the method.
                            block.ReadDescriptorData(this);
                        }
                        catch (ProtocolTimeoutException ex)
                        {
                            string msg = string.Format("Test command read data descriptor index:{0}, collection index:{1}, block index:{2} failed", desc.Index, collindex, blockindex);

                            TraceMessagePrivate(msg);
                            blockfailed = true;

                            if (TestStopOnError == true)
                                throw ex;
                        }

                        blockindex++;
                    }
                    collindex++;
                }

                try
                {
                    CheckResponse();
                }
                catch (Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read data {0} check last ACK failed.", desc.Index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }

                // A descriptor with a timed-out block gets its failure messages but no Ok line,
                // even when the closing acknowledgement arrived.
                if (!blockfailed)
                    TraceMessagePrivate(string.Format("Test command read data {0} Ok.", desc.Index));
            }
        }
        public void ValidateWriteData()
        {
            TraceMessagePrivate("Test Command Write Data...");

            // send write command and fetch ack
            // with invalid index
            try
            {
                // Same pair of probes as in ValidateReadData, sent with the WRITE command. The
                // trace texts here name read data.
                SendCommand(Commands.WRITE);
                CheckResponse();
            }
            catch (ResponseOutOfExpectException ex)
            {
                if (Response != Responses.TIMEOUT && TestStopOnError == true)
                    throw ex;
            }
            catch
            {
                TraceMessagePrivate("Test command read data check first ACK timeout failed.");
            }

            // send write command and fetch ack
            // with valid index
            try
            {
                SendCommand(Commands.WRITE, 255);
                CheckResponse();
            }
            catch (ResponseOutOfExpectException ex)
            {
                if (Response != Responses.TIMEOUT && TestStopOnError == true)
                    throw ex;
            }
            catch
            {
                TraceMessagePrivate("Test command read data check first ACK timeout failed.");
            }

            // send command to write all values of all descriptors
            foreach (Descriptor desc in Descriptors())
            {
                // Writes each descriptor's cached values back to the device: command and
                // acknowledgement, then the serialized bytes and a second acknowledgement.
                SendCommand(Commands.WRITE, desc.Index);
                CheckResponse();
                
                List<byte> bytelist = desc.ToByteArray();
                
                WriteBytes(bytelist.ToArray());
                CheckResponse();
            }
        }
        public void ValidateReadDataIndex()
        {
            TraceMessagePrivate("Test Command Read Data Index...");

            foreach (Descriptor desc in Descriptors())
            {
                // A failure on one collection skips that descriptor's remaining collections and
                // its Ok message.
                try
                {
                    // Reads the descriptor one collection at a time, by each collection's Index.
                    foreach (BlockCollection coll in desc)
                        ReadDataIndexed(desc, coll.Index);
                }
                catch (Exception ex)
                {
                    TraceMessagePrivate(string.Format("Test command read data index {0} failed.", desc.Index));

                    if (TestStopOnError == true)
                        throw ex;

                    continue;
                }

                TraceMessagePrivate(string.Format("Test command read data index {0} Ok.", desc.Index));
            }
        }
        #endregion
        #region Non-Inheritable Interface
        private bool testStopOnError = false;

        /// <summary>
        /// Does nothing when no TraceMessage handler is subscribed. Handlers run on the calling
        /// thread.
        /// </summary>
        virtual protected void TraceMessagePrivate(string message)
        {
            if (TraceMessage != null)
            {
                TraceMessage(message);
            }
        }

        #endregion
        #endregion
    }
}
