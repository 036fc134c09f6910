/*
 * Holds the outcome of one processing step in public fields: an exception slot that stays null
 * unless one is stored, and action flags that all start false so only requested actions are set.
 */
using System;

namespace CharacterHub
{
    /// <summary>
    /// Return the data structure needed to process the results
    /// </summary>
    public class ProcessResults
    {
        public Exception ProcessException = null;
        public bool LaunchUnityPlayer = false;
        public bool ShutdownUnityPlayer = false;
        public bool LaunchMoviePlayer = false;
        public bool ShutdownMoviePlayer = false;
        public bool RefreshBluetoothInterface = false;
        public bool HideHub = false;
        public bool ShutdownHub = false;
        public bool Disconnect = false;
        /// <summary>
        /// The three text fields start empty, not null.
        /// </summary>
        public string ConnectionText = String.Empty;
        public string BluetoothDebugText = String.Empty;
        public string DebugText = String.Empty;
    }
}
