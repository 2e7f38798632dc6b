// Stand-in for the unit driver base (Genetec.UnitDrivers.Base): IUnitDriver, AbstractUnitDriver, IUnitDriverCallbacks and UnitDriverException.
using System;
using System.Collections.Generic;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitDrivers.Base.ComAdapters;
using Genetec.UnitDrivers.Base.SvcAdapters;
using Microsoft.Ccr.Core;
using UnitDriverBase;
using UnitDriverCommon;

namespace Genetec.UnitDrivers.Base.SvcAdapters
{
    /// <summary>
    /// A failure reported by a unit driver.
    /// </summary>
    public class UnitDriverException : Exception
    {
        public UnitDriverException(string message)
            : base(message)
        {
        }

        public UnitDriverException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace Genetec.UnitDrivers.Base.ComAdapters
{
    /// <summary>
    /// What a driver calls back on its host: completions, statuses (e.g. KeepAlive), errors, events.
    /// </summary>
    public interface IUnitDriverCallbacks
    {
        void CompleteConnect(ResponseMsg responseMsg);

        void CompleteGetCapabilities(ResponseMsg responseMsg);

        void CompleteSetConfig(ResponseMsg responseMsg);

        void CompleteSendCommand(ResponseMsg responseMsg);

        void CompleteDisconnect(ResponseMsg responseMsg);

        void SendBackError(Guid unitGuid, ResponseParams responseParams);

        void SendBackEvent(Guid unitGuid, OnEvent eventParams);

        void SendBackException(Guid unitGuid, UnitDriverException exception);

        void SendBackStatus(ResponseMsg responseMsg);

        void SendBackStatus(Guid unitGuid, ResponseParams responseParams);
    }
}

namespace Genetec.UnitDrivers.Base.AbstractUnitDrivers
{
    /// <summary>
    /// A unit driver. Each call returns the iterator of a CCR task (run it with <see cref="SafeIterativeTask"/>);
    /// the answer goes into the given <see cref="ResponseMsg"/>.
    /// </summary>
    public interface IUnitDriver
    {
        string DriverName { get; }

        void Init(IUnitDriverCallbacks callbacks, DispatcherQueue dispatcherQueue);

        IEnumerator<ITask> Connect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg);

        IEnumerator<ITask> GetCapabilities(Guid unitGuid, ResponseMsg responseMsg);

        IEnumerator<ITask> SetConfig(Guid unitGuid, SetConfigParams setConfigParams, ResponseMsg responseMsg);

        IEnumerator<ITask> SendCommand(Guid unitGuid, Command command, ResponseMsg responseMsg);

        IEnumerator<ITask> Disconnect(Guid unitGuid, ResponseMsg responseMsg);

        IEnumerator<ITask> FirmwareUpgrade(FirmwareUpgradeParams firmwareUpgradeParams, ResponseMsg responseMsg);
    }

    /// <summary>
    /// Base of a unit driver. A driver implements the Do* iterators. Each call first sets
    /// <c>responseMsg.UnitGuid</c> to the given unit (Connect gets Guid.Empty: the driver sets the unit's guid);
    /// an exception thrown by a Do* iterator becomes a failed answer (Exception, StatusCode.Fail, details) and a
    /// Fail trace.
    /// </summary>
    public abstract class AbstractUnitDriver : IUnitDriver, IDisposable
    {
        protected AbstractUnitDriver(string driverName)
        {
            DriverName = driverName;
        }

        public string DriverName { get; }

        /// <summary>
        /// The host's callbacks (set by <see cref="Init"/>).
        /// </summary>
        protected IUnitDriverCallbacks Callbacks { get; private set; }

        /// <summary>
        /// The queue the host runs the driver's tasks on (set by <see cref="Init"/>).
        /// </summary>
        protected DispatcherQueue DispatcherQueue { get; private set; }

        public virtual void Init(IUnitDriverCallbacks callbacks, DispatcherQueue dispatcherQueue)
        {
            Callbacks = callbacks;
            DispatcherQueue = dispatcherQueue;
        }

        public IEnumerator<ITask> Connect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg)
        {
            return Guard(nameof(Connect), unitGuid, responseMsg, () => DoConnect(unitGuid, connectParams, responseMsg));
        }

        public IEnumerator<ITask> GetCapabilities(Guid unitGuid, ResponseMsg responseMsg)
        {
            return Guard(nameof(GetCapabilities), unitGuid, responseMsg, () => DoGetCapabilities(unitGuid, responseMsg));
        }

        public IEnumerator<ITask> SetConfig(Guid unitGuid, SetConfigParams setConfigParams, ResponseMsg responseMsg)
        {
            return Guard(nameof(SetConfig), unitGuid, responseMsg, () => DoSetConfig(unitGuid, setConfigParams, responseMsg));
        }

        public IEnumerator<ITask> SendCommand(Guid unitGuid, Command command, ResponseMsg responseMsg)
        {
            return Guard(nameof(SendCommand), unitGuid, responseMsg, () => DoSendCommand(unitGuid, command, responseMsg));
        }

        public IEnumerator<ITask> Disconnect(Guid unitGuid, ResponseMsg responseMsg)
        {
            return Guard(nameof(Disconnect), unitGuid, responseMsg, () => DoDisconnect(unitGuid, responseMsg));
        }

        public IEnumerator<ITask> FirmwareUpgrade(FirmwareUpgradeParams firmwareUpgradeParams, ResponseMsg responseMsg)
        {
            return Guard(nameof(FirmwareUpgrade), responseMsg.UnitGuid, responseMsg, () => DoFirmwareUpgrade(firmwareUpgradeParams, responseMsg));
        }

        protected abstract IEnumerator<ITask> DoConnect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg);

        protected abstract IEnumerator<ITask> DoGetCapabilities(Guid unitGuid, ResponseMsg responseMsg);

        protected abstract IEnumerator<ITask> DoSetConfig(Guid unitGuid, SetConfigParams setConfigParams, ResponseMsg responseMsg);

        protected abstract IEnumerator<ITask> DoSendCommand(Guid unitGuid, Command command, ResponseMsg responseMsg);

        protected abstract IEnumerator<ITask> DoDisconnect(Guid unitGuid, ResponseMsg responseMsg);

        protected abstract IEnumerator<ITask> DoFirmwareUpgrade(FirmwareUpgradeParams firmwareUpgradeParams, ResponseMsg responseMsg);

        /// <summary>
        /// Sends a trace (status + details) to the listeners subscribed for this driver's name.
        /// </summary>
        protected void Trace(Guid unitGuid, StatusCode statusCode, string details)
        {
            DebugTrace.Trace(DriverName, unitGuid, new ResponseParams { StatusCode = statusCode, StatusDetails = details ?? string.Empty });
        }

        /// <summary>
        /// Releases the driver's resources. The host may call Connect again afterwards (the test suites dispose
        /// the driver at each suite's end and keep using the same instance).
        /// </summary>
        public virtual void Dispose()
        {
        }

        private IEnumerator<ITask> Guard(string call, Guid unitGuid, ResponseMsg responseMsg, Func<IEnumerator<ITask>> body)
        {
            if (responseMsg == null)
            {
                throw new ArgumentNullException(nameof(responseMsg));
            }

            responseMsg.UnitGuid = unitGuid;
            if (responseMsg.ResponseParams == null)
            {
                responseMsg.ResponseParams = new ResponseParams();
            }

            IEnumerator<ITask> inner = null;
            try
            {
                while (true)
                {
                    ITask current;
                    try
                    {
                        inner = inner ?? body();
                        if (inner == null || !inner.MoveNext())
                        {
                            break;
                        }

                        current = inner.Current;
                    }
                    catch (Exception ex)
                    {
                        responseMsg.Exception = ex;
                        responseMsg.ResponseParams.StatusCode = StatusCode.Fail;
                        responseMsg.ResponseParams.StatusDetails = $"{call}: {ex.Message}";
                        Trace(responseMsg.UnitGuid, StatusCode.Fail, responseMsg.ResponseParams.StatusDetails);
                        break;
                    }

                    yield return current;
                }
            }
            finally
            {
                inner?.Dispose();
            }
        }
    }
}
