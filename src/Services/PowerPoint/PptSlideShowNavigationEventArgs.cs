/*
 * Immutable event data for one slide-show navigation event. It carries the event name, the
 * direction, the raw slide index, the slide id, the animation step and, when there is one, the
 * presentation path.
 */
using System;
using System.Windows;

namespace Timerinator.Services.PowerPoint;

public sealed class PptSlideShowNavigationEventArgs : EventArgs
{
    /// <summary>
    /// Stores each argument exactly as given, without validation, so the path can be null.
    /// </summary>
    public PptSlideShowNavigationEventArgs(string eventName, int direction, int rawSlideIndex, int slideId, int animationStep, string? presentationPath)
    {
        EventName = eventName;
        Direction = direction;
        RawSlideIndex = rawSlideIndex;
        SlideId = slideId;
        AnimationStep = animationStep;
        PresentationPath = presentationPath;
    }

    public string EventName { get; }
    public int Direction { get; }
    public int RawSlideIndex { get; }
    public int SlideId { get; }
    public int AnimationStep { get; }
    public string? PresentationPath { get; }
}
