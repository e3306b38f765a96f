using BelviRen;
using UnityEngine;
using UnityEngine.UI;


//BelviRen. Animatting animals in Childhood
namespace BelviRen {
    public class Animal : Entity {
        override public BouType type { get { return BouType.Animal; } }

        //Particle entity when animal attack for example
        public ParticleSystem effect;
        Vector3? initEffectAngles;

        public override void Turn(bool left) {
            // The effect's angles are stored once, on the first Turn that finds an effect.
            if (effect != null && initEffectAngles == null) { initEffectAngles = effect.transform.eulerAngles; }

            base.Turn(left);

            if (effect != null) {
                // The effect's Y rotation gets an extra 180 when facing is true, so it mirrors the
                // way the animal faces.
                effect.transform.SetPositionAndRotation(effect.transform.position, Quaternion.Euler(initEffectAngles.Value.x, initEffectAngles.Value.y + (facing ? 180 : 0), initEffectAngles.Value.z));
            }
        }

        //respond to an act command
        override public void act(string how, int times = 0, bool bypass = false, bool track = false, bool quiet = false, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "", [System.Runtime.CompilerServices.CallerLineNumber] int number = 0) {
            // A repeat of the current action is ignored unless bypass is set, and a knocked-out
            // animal with health below 1 ignores every command.
            if (!bypass && _doing == how || health < 1 && _doing == "ko") {
                return; //Don't respond if already doing the same thing, but do when about to faint and is exhausted
            }
            preact(how, times);

            // State changes and sounds happen only when the animal is free or bypass is set, but
            // Animate still runs afterwards in either case.
            if (!occupied || bypass) {
                if (how == doing) { return; }

                action = how;

                if (how == "idle") {
                    if (effect != null) { effect.Stop(); }
                } else if (how == "walk") {
                    // Walking and being afraid loop their animation.
                    if (skan != null) { skan.loop = true; }
                    occupied = true;
                    if (effect != null) { effect.Stop(); }
                } else if (how == "attack") {
                    if (effect != null) { effect.Play(); }
                } else if (how == "spook") {
                    if (effect != null) { effect.Stop(); }
                } else if (how == "afraid") {
                    if (skan != null) { skan.loop = true; }
                } else if (how == "faint") {
                    if (effect != null) { effect.Stop(); }
                    // Faint plays "faint" then "ko" and returns early, so the Animate call at the
                    // end is skipped and no sound is played.
                    AnimateInSequence(new string[] { "faint", "ko" });
                    occupied = true;
                    // _doing is set to "ko" so that the knockout guard at the top blocks later
                    // commands while health is below 1.
                    _doing = "ko";
                    return;
                } else if (how == "sleep") {
                    occupied = true;
                    if (effect != null) { effect.Stop(); }
                } else if (how == "cold") {
                    occupied = true;
                    if (effect != null) { effect.Stop(); }
                }

                //Play sound effects with the char
                MakeSound(how, quiet, bypass);

                _doing = how;
            }

            Animate(how);
        }




    }
}
