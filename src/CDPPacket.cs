using System;
using System.IO;

namespace BrimeRel
{
    /// <summary>
    /// Contains information about CDP File Events
    /// </summary>
    public class CDPNotificationInfo
    {
        /// <summary>
        /// Absolute path of File which has event
        /// </summary>
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Type of Change : Modification/Creation/Deletion/Renaming
        /// </summary>
        public CDPChangeType Action
        {
            get;
            set;
        }

        /// <summary>
        /// Prints Filename and CDPChangeType as a string - with format "Filename" >> Action
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Action is written as its integer value, not its name, so the result is the path,
            // ">>" and a number.
            return FileName + ">>" + (int)Action;
        }
    }
    /// <summary>
    /// Event payload carrying one CDP change. CDPNotification stays null unless it is set.
    /// </summary>
    public class CDPNotificationEvent : EventArgs
    {
        public CDPNotificationInfo CDPNotification
        {
            get;
            set;
        }
    }
}
