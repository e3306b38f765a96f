/*
 * Weather environment with the same toggles as State: Show activates the object and plays from 0,
 * and Hide stops it before deactivating.
 */
using System;
using UnityEngine;

namespace BelviRen {
    public class Weather : Environment {
        public override BouType type { get { return BouType.Weather; } }

        protected int targetGroup = -1;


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
