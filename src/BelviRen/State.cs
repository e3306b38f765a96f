/*
 * Environment object that Scenario transitions show or hide: Show activates it and plays from 0,
 * and Hide stops it before deactivating.
 */
using System;
using UnityEngine;

namespace BelviRen {
    public class State : Environment {
        public int value;

        public override BouType type { get { return BouType.State; } }
        
        public void Show() {
            gameObject.SetActive(true);
            play(0);
        }

        public void Hide() {
            stop();
            gameObject.SetActive(false);
        }
    }
}
