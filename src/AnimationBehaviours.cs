#region Using Statements
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
#endregion

namespace Sollevia
{
    /// <summary>
    /// Raised with the clip state that triggered the event.
    /// </summary>
    public delegate void AnimationClipEventHandler(AnimationClipState sender);

    public enum AnimationStartBehaviour
    {
        StartInstantly, BlendIn
    }

    /// <summary>
    /// Each comment shows which keyframe spans play and what happens after the final one.
    /// </summary>
    public enum AnimationEndBehaviour
    {
        Loop,            // || keyframe0 -> keyframe_n || keyframe0 -> keyframe_n || ... ||
        HoldEndFrame,    // || keyframe0 -> keyframe_n-1 keyframe_n-1->keyframe_n || STOP ||
        BlendOut,        // || keyframe0 -> keyframe_n-1 keyframe_n-1->keyframe_n || (blend out to binding pose) STOP || 
        StopInstantly,   // || keyframe0 -> keyframe_n-1 STOP ||
    }
}
