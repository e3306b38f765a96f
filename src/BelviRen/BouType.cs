/*
 * Categories that each scene entity reports through its type property.
 */
using System;

namespace BelviRen {
    public enum BouType {
        None,
        Scenario,
        State, Weather,
        Protagonist, Antagonist, Animal,
        Object, Instrument,
    }
}
