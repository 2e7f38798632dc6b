/*
 * Holds one shared instance that keeps a unit driver under test, its dispatcher and callbacks, the
 * unit's connection state and its capabilities grouped by sub-entity type. Initialize sets up the
 * driver once and subscribes to the test engine's session-end event. EngineStopped and Dispose
 * both unsubscribe and, when the state is past INITIALIZED, disconnect the unit by running a task
 * on the driver's dispatcher queue. Setting UnitCaps rebuilds the per-type capability lists, which
 * are null until then. Dispose keeps Dispatcher and DispatcherQueue, so a later Initialize reuses
 * them.
 */
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitDrivers.Base.ComAdapters;
using System;
using System.Collections.Generic;

namespace DriversTests
{
    public class MockStateMachine : IDisposable
    {
        static MockStateMachine m_instance;
        TestEngine m_testEngine;
        public static MockStateMachine Instance
        {
            get
            {
                // Created on first access; Dispose does not clear it, so the same object is set up
                // again by the next Initialize.
                return m_instance ?? (m_instance = new MockStateMachine());
            }
        }

        private MockStateMachine()
        {
            IsInitialized = false;
            IsDisposed = false;
            State = UnitStates.UNINITIALIZED;
        }

        public void Initialize(Genetec.UnitDrivers.Base.AbstractUnitDrivers.IUnitDriver driver, Genetec.UnitDrivers.Base.ComAdapters.IUnitDriverCallbacks callbacks, Genetec.UnitCertificationTool.CertificationTestEngine.TestEngine testEngine, string testDriverName)
        {
            // Subscribes only when a different engine is passed, so repeated calls with one engine
            // do not add the handler twice.
            if (m_testEngine != testEngine)
            {
                testEngine.TestSessionEnded += EngineStopped;      // add events listeners
            }
            m_testEngine = testEngine;
            // Once initialized, later calls only change the engine; the driver, callbacks and name
            // stay until Dispose clears IsInitialized.
            if (!IsInitialized)
            {
                // Driver and Dispatcher setup
                Driver = driver;
                // Created only if absent, so after Dispose and re-Initialize the existing
                // dispatcher and queue, named after the earlier driver, are reused.
                if (Dispatcher == null)
                {
                    Dispatcher = new Microsoft.Ccr.Core.Dispatcher(0, System.Threading.ThreadPriority.Normal, true, Driver.DriverName + " Threads");
                }
                if (DispatcherQueue == null)
                {
                    DispatcherQueue = new Microsoft.Ccr.Core.DispatcherQueue(Driver.DriverName + " DispatcherQueue", Dispatcher);
                }
                DriverCallbacks = callbacks;
                // The queue must exist before this call because the driver receives it here.
                Driver.Init(DriverCallbacks, DispatcherQueue);

                // Flags
                IsInitialized = true;
                IsDisposed = false;
                State = UnitStates.UNINITIALIZED;
                TestDriverName = testDriverName;
            }
        }


        private void EngineStopped(object sender, EventArgs args)
        {
            if (m_testEngine != null)
            {
                m_testEngine.TestSessionEnded -= this.EngineStopped;       // clear events listeners
                m_testEngine = null;
            }
            if (!IsDisposed)
            {
                // Relies on the ordering of UnitStates: any state above INITIALIZED is treated as
                // needing a Disconnect.
                if (State > UnitStates.INITIALIZED)
                {
                    UnitDriverBase.CcrHelpers.CcrSyncTask(DispatcherQueue, new UnitDriverBase.SafeIterativeTask(() => (Driver.Disconnect(UnitGuid, new UnitDriverBase.ResponseMsg()))));
                }
                // IsInitialized stays true here, so the driver is kept for the next session and
                // only the unit state is reset.
                State = UnitStates.UNINITIALIZED;
            }
        }

        public bool IsInitialized { get; private set; }
        public string TestDriverName { get; private set; }
        public bool IsDisposed { get; private set; }
        public Guid UnitGuid { get; set; }
        public UnitStates State { get; set; }
        public Microsoft.Ccr.Core.Dispatcher Dispatcher { get; private set; }
        public Microsoft.Ccr.Core.DispatcherQueue DispatcherQueue { get; private set; }
        public Genetec.UnitDrivers.Base.AbstractUnitDrivers.IUnitDriver Driver { get; private set; }
        public IUnitDriverCallbacks DriverCallbacks { get; set; }
        public EntityCaps UnitCaps
        {
            get
            {
                return m_unitCaps;
            }

            set
            {
                // Goes through SetCapabilities, which rebuilds all six lists; a null value throws.
                SetCapabilities(value);
            }
        }
        public List<EntityCaps> PtzCapsList
        {
            get;
            private set;
        }
        public List<EntityCaps> VideoEncoderCapsList
        {
            get;
            private set;
        }
        public List<EntityCaps> OutputPinsCapsList
        {
            get;
            private set;
        }
        public List<EntityCaps> InputPinsCapsList
        {
            get;
            private set;
        }
        public List<EntityCaps> AudioInputCapsList
        {
            get;
            private set;
        }

        public List<EntityCaps> AudioOutputCapsList
        {
            get;
            private set;
        }


        public void Dispose()
        {
            if (!IsDisposed)
            {
                // Same disconnect as EngineStopped, done before the driver reference is dropped
                // below, since the task needs Driver.
                if (State > UnitStates.INITIALIZED)
                {
                    UnitDriverBase.CcrHelpers.CcrSyncTask(DispatcherQueue, new UnitDriverBase.SafeIterativeTask(() => (Driver.Disconnect(UnitGuid, new UnitDriverBase.ResponseMsg()))));
                }
                if (m_testEngine != null)
                {
                    m_testEngine.TestSessionEnded -= EngineStopped;  // clear events listeners
                }
                m_testEngine = null;
                // Queues and dispatcher pool don't need to be destroyed as UnitDriverBase class takes care of this.
                Driver = null;
                DriverCallbacks = null;
                IsInitialized = false;
                // Initialize sets this back to false, so a disposed instance can be used again.
                IsDisposed = true;
                State = UnitStates.UNINITIALIZED;
            }
        }

        private void SetCapabilities(EntityCaps unitCaps)
        {
            // Clearing runs before the null check, so a null value leaves the old capabilities and
            // every list null before throwing.
            ClearCapabilities();
            if (unitCaps == null)
            {
                throw new ArgumentNullException("unitCaps", "UnitCaps cannot be null.");
            }
            m_unitCaps = unitCaps;
            // FindAll returns an empty list, not null, when nothing matches: sub-entities PTZ,
            // VideoEncoder, VideoEncoder give one PTZ entry, two encoder entries and four empty
            // lists.
            PtzCapsList = UnitCaps.SubEntities.FindAll(delegate (EntityCaps entity) { return entity.Type == EntityType.PTZ; });
            VideoEncoderCapsList = UnitCaps.SubEntities.FindAll(delegate (EntityCaps entity) { return entity.Type == EntityType.VideoEncoder; });
            OutputPinsCapsList = UnitCaps.SubEntities.FindAll(delegate (EntityCaps entity) { return entity.Type == EntityType.OutputPin; });
            InputPinsCapsList = UnitCaps.SubEntities.FindAll(delegate (EntityCaps entity) { return entity.Type == EntityType.InputPin; });
            AudioInputCapsList = UnitCaps.SubEntities.FindAll(delegate (EntityCaps entity) { return entity.Type == EntityType.AudioInput; });
            AudioOutputCapsList = UnitCaps.SubEntities.FindAll(delegate (EntityCaps entity) { return entity.Type == EntityType.AudioOutput; });
        }

        /// <summary>
        /// Leaves every list null, unlike a capability set with no matching sub-entities, which
        /// leaves them empty.
        /// </summary>
        public void ClearCapabilities()
        {
            m_unitCaps = null;
            PtzCapsList = null;
            VideoEncoderCapsList = null;
            OutputPinsCapsList = null;
            InputPinsCapsList = null;
            AudioInputCapsList = null;
            AudioOutputCapsList = null;
        }

        /// <summary>
        /// Backing field for UnitCaps, written only through SetCapabilities and ClearCapabilities.
        /// </summary>
        EntityCaps m_unitCaps; // discovered unit capabilities
    }

}
