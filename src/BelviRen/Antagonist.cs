using BelviRen;
using UnityEngine;
using UnityEngine.UI;


//BelviRen. Animatting protagonist in Childhood
namespace BelviRen {
    //Antagonist and animal specific logic
    public class Antagonist : Entity {
        override public BouType type { get { return BouType.Antagonist; } }

        //Particle entity when auto attacks for example
        public ParticleSystem effect;
        Vector3? initEffectAngles;

        public override void Turn(bool left) {
            // The effect's angles are stored once, on the first Turn that finds an effect.
            if (effect != null && initEffectAngles == null) { initEffectAngles = effect.transform.eulerAngles; }

            base.Turn(left);

            if (effect != null) {
                effect.transform.SetPositionAndRotation(effect.transform.position, Quaternion.Euler(initEffectAngles.Value.x, initEffectAngles.Value.y + (facing ? 180 : 0), initEffectAngles.Value.z));
            }
        }

        //respond to an act command
        override public void act(string how, int times = 0, bool bypass = false, bool track = false, bool quiet = false, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "", [System.Runtime.CompilerServices.CallerLineNumber] int number = 0) {
            // Any other command clears busy when the antagonist is asleep or cold, so it can be
            // woken (or thawed) when the mood ends.
            if ((_doing == "sleep" || _doing == "cold") && how != _doing) {
                busy = false;
            }
            // While busy is true, every command is ignored, including bypassed ones.
            if (!bypass && _doing == how || health < 1 && _doing == "ko" || busy) {
                return; //Don't respond if already doing the same thing, but do when about to faint and is exhausted
            }
            preact(how, times);

            if (!occupied || bypass) {
                if (how == doing) { return; }

                action = how;
                if (how == "idle") {
                    if (effect != null) { effect.Stop(); }
                } else if (how == "walk") {
                    occupied = true;
                    if (effect != null) { effect.Stop(); }
                } else if (how == "attack") {
                    if (effect != null) { effect.Play(); }
                    occupied = true;
                } else if (how == "faint") {
                    // Faint returns early after setting busy, so no sound is played and Animate is
                    // not called.
                    AnimateInSequence(new string[] { "faint", "ko" });
                    occupied = true;
                    busy = true;
                    _doing = "ko";
                    return;
                } else if (how == "sleep") {
                    occupied = true;
                    busy = true;
                } else if (how == "cold") {
                    occupied = true;
                    busy = true;
                } else if (how == "zapped") {
                    // "zapped" sets busy without setting occupied.
                    busy = true;
                }
                //Play sound effects with the char
                MakeSound(how, quiet, bypass);
                _doing = how;
            }

            // Animates the stored action with false as the second argument.
            Animate(action,false);
        }
    }
}
