/*
 * Keeps a list of Spine skeletons beside the base fade timer; setting Active aims the fade at full
 * alpha when true and at zero when false.
 */
using Spine.Unity;
using Spine;
using System.Collections.Generic;

namespace BelviRen {
    public class AniMood : Mood {
        public List<SkeletonAnimation> skan;
        public override bool Active {
            get {
                return active;
            }
            set {
                active = value;
                if(active) {
                    this.targetAlpha = 1;
                } else {
                    this.targetAlpha = 0;
                }
            }
        }
    }
}
