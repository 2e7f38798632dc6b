using System;
using System.Text;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitDrivers.Base.AbstractUnitDrivers;

namespace DriversTests
{
    /// <summary>
    /// Groups a driver name, its connection parameters, a unit driver and an exception handler; the
    /// private setters mean these are assigned only by the constructor.
    /// </summary>
    public class InitializationParameters
    {
        public string DriverName { get; private set; }
        public ConnectParams ConnectParams { get; private set; }
        public AbstractUnitDriver UnitDriver { get; private set; }
        public ExceptionHandlerDelegate ExceptionHandler { get; private set; }

        /// <summary>
        /// Because errorMessage is an out parameter, every handler must assign it before returning,
        /// even if it leaves it null.
        /// </summary>
        public delegate void ExceptionHandlerDelegate(Exception ex, out StringBuilder errorMessage);

        /// <summary>
        /// Stores each argument as given, without null checks.
        /// </summary>
        public InitializationParameters(string driverName,
            ConnectParams connectParams,
            AbstractUnitDriver unitDriver,
            ExceptionHandlerDelegate exceptionHandler)
        {
            DriverName = driverName;
            ConnectParams = connectParams;
            UnitDriver = unitDriver;
            ExceptionHandler = exceptionHandler;
        }
    }
}
