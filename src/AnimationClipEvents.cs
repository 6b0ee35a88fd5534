/*
 * Callback type raised with the animation clip whose playback reached its end.
 */
namespace Sollevia
{
    public delegate void AnimationClipEventHandler(AnimationClipState clip);
}
