namespace BelviRen {
    /*
    * This class is used to allow input from touch and keyboard, the player can click a button
    * on the box and the button will notify this class of the box the player pressed and its behaviors
    */
    public abstract class InputNotifier : UnityEngine.MonoBehaviour {  //Cannot be generic monobehaviour MonoBehaviour<T>
        /// <summary>
        /// Returns the name set through Enable, or "..." if no name has been given.
        /// </summary>
        virtual public string port { get { return _port; } }
        public NotifySlotChanges notify;

        public virtual void Enable(NotifySlotChanges notifyWho = null) {
            // A null argument keeps the current listener rather than clearing it; Disable is the
            // only way here to clear it.
            if (notifyWho is object) {
                notify = notifyWho;
            }
        }

        public virtual void Enable(NotifySlotChanges notifyWho = null, bool listen = false, string portName = null) {
            // A null port name leaves the current port unchanged.
            if (portName is object) {
                _port = portName;
            }
            if (notifyWho is object) {
                notify = notifyWho;
            }
        }

        public virtual void Disable() {
            notify = null;
        }

        private string _port = "...";

        /// <summary>
        /// Listeners receive a count, the slot numbers and an error text, all optional.
        /// </summary>
        public delegate void NotifySlotChanges(int count = 0, int[] slots = null, string error = null);



    }
}
