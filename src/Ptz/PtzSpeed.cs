using System.Threading.Tasks;

namespace DriversTests.Ptz
{
    /// <summary>
    /// A PTZ motor speed, with the name shown in the log
    /// </summary>
    public class PtzSpeed
    {
        public int Speed { get; }
        public string Name { get; }

        /// <summary>
        /// Name is only used in the log; Speed is stored as given, with no range check.
        /// </summary>
        public PtzSpeed(int speed, string name)
        {
            Speed = speed;
            Name = name;
        }
    }

    /// <summary>
    /// A PTZ command of the performance test, run with two random speeds
    /// </summary>
    public delegate Task PtzTestCommand(PtzSpeed speed1, PtzSpeed speed2);
}
