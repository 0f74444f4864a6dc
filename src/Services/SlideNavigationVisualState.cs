/*
 * Maps slide progress to a fractional position within a section: whole numbers are slides, and the
 * fractions between them count animation steps. Step counts come from a map keyed by slide number
 * in the presentation. The current position and the predicted next position share the same
 * spacing, whether the prediction starts from slide state or from a bare position. A final choice
 * picks among animated, optimistic, live and cached positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Timerinator.Services;

public static class SlideNavigationVisualState
{
    public const double PendingFeedbackDurationMs = 900.0;

    /// <summary>
    /// Slide n with k steps at step s maps to n + s/(k+1). For example, slide 2 with 3 steps at
    /// step 1 gives 2.25, and step 7 clamps to 3, giving 2.75.
    /// </summary>
    public static double GetSlideVisualIndex(
        int currentSlideIndexInSection,
        int currentSlideIndexInPresentation,
        int currentAnimationStep,
        int slideCountInSection,
        IReadOnlyDictionary<int, int> slideAnimationStepCounts)
    {
        if (currentSlideIndexInSection <= 0 || slideCountInSection <= 0)
            return 0;

        var slideIndex = Math.Clamp(currentSlideIndexInSection, 1, slideCountInSection);
        // The section's last slide, or any index past it, never gets a fraction, so the marker
        // stops at the section end.
        if (currentSlideIndexInSection >= slideCountInSection)
            return slideIndex;

        var stepCount = GetAnimationStepCount(slideAnimationStepCounts, currentSlideIndexInPresentation);
        if (stepCount <= 0 || currentAnimationStep <= 0)
            return slideIndex;

        var clampedStep = Math.Clamp(currentAnimationStep, 0, stepCount);
        return slideIndex + clampedStep / (double)(stepCount + 1);
    }

    public static double GetExpectedNavigationVisualIndex(
        int direction,
        int currentSlideIndexInSection,
        int currentSlideIndexInPresentation,
        int currentAnimationStep,
        int slideCountInSection,
        IReadOnlyDictionary<int, int> slideAnimationStepCounts)
    {
        if (currentSlideIndexInSection <= 0 || slideCountInSection <= 0 || direction == 0)
            return 0;

        var slideIndex = Math.Clamp(currentSlideIndexInSection, 1, slideCountInSection);
        var slideIndexInPresentation = Math.Max(1, currentSlideIndexInPresentation);

        // Forward adds one step within the slide, so slide 2 of 4 with 3 steps at step 1 predicts
        // 2.5. Once the steps run out, or on the section's last slide, it moves to the next whole
        // slide, capped at the section count.
        if (direction > 0)
        {
            var slideStepCount = GetAnimationStepCount(slideAnimationStepCounts, slideIndexInPresentation);
            if (slideIndex < slideCountInSection && currentAnimationStep < slideStepCount)
                return slideIndex + (currentAnimationStep + 1) / (double)(slideStepCount + 1);

            return Math.Clamp(slideIndex + 1, 1, slideCountInSection);
        }

        // Back removes one step while any remain, so step 2 of 3 gives the slide plus 0.25, and
        // step 1 lands on the whole slide. The section's last slide draws no steps, so it stays
        // whole.
        if (currentAnimationStep > 0)
        {
            var currentStepCount = GetAnimationStepCount(slideAnimationStepCounts, slideIndexInPresentation);
            if (currentStepCount > 0)
                return slideIndex < slideCountInSection
                    ? slideIndex + (currentAnimationStep - 1) / (double)(currentStepCount + 1)
                    : slideIndex;
        }

        if (slideIndex <= 1)
            return 1.0;

        // Leaving a slide backward lands on the previous slide's last step, read from the slide
        // just before it in presentation order. With 2 steps on slide 2, going back from slide 3
        // gives about 2.667.
        var previousSlideIndex = slideIndex - 1;
        var previousSlideIndexInPresentation = Math.Max(1, slideIndexInPresentation - 1);
        var previousStepCount = GetAnimationStepCount(slideAnimationStepCounts, previousSlideIndexInPresentation);
        return previousStepCount <= 0
            ? previousSlideIndex
            : previousSlideIndex + previousStepCount / (double)(previousStepCount + 1);
    }

    public static double GetExpectedNavigationVisualIndexFromVisualPosition(
        int direction,
        double currentVisualIndex,
        int sectionStartSlideIndexInPresentation,
        int slideCountInSection,
        IReadOnlyDictionary<int, int> slideAnimationStepCounts)
    {
        if (direction == 0 || currentVisualIndex <= 0 || slideCountInSection <= 0)
            return 0;

        // Milestones are every whole slide plus each step fraction, with the last slide left whole
        // to match GetSlideVisualIndex. Slide numbers in the presentation are assumed to run on
        // from the section start.
        var milestones = new List<double>(slideCountInSection);
        for (var slideIndex = 1; slideIndex <= slideCountInSection; slideIndex++)
        {
            milestones.Add(slideIndex);

            if (slideIndex < slideCountInSection)
            {
                var slideIndexInPresentation = sectionStartSlideIndexInPresentation + slideIndex - 1;
                var stepCount = GetAnimationStepCount(slideAnimationStepCounts, slideIndexInPresentation);
                for (var step = 1; step <= stepCount; step++)
                    milestones.Add(slideIndex + step / (double)(stepCount + 1));
            }
        }

        // The 0.0001 tolerance stops a position sitting on a milestone from counting as past it.
        // If no milestone is found, forward ends at the last slide and back ends at 1.
        if (direction > 0)
        {
            foreach (var milestone in milestones.OrderBy(value => value))
            {
                if (milestone > currentVisualIndex + 0.0001)
                    return milestone;
            }

            return slideCountInSection;
        }

        foreach (var milestone in milestones.OrderByDescending(value => value))
        {
            if (milestone < currentVisualIndex - 0.0001)
                return milestone;
        }

        return 1.0;
    }

    /// <summary>
    /// Returns true on any change to slide or step, a backward move included.
    /// </summary>
    public static bool HasSlideNavigationAdvanced(
        int baselineSlideIndexInPresentation,
        int baselineAnimationStep,
        int currentSlideIndexInPresentation,
        int currentAnimationStep)
    {
        return currentSlideIndexInPresentation != baselineSlideIndexInPresentation ||
               currentAnimationStep != baselineAnimationStep;
    }

    /// <summary>
    /// A null map, a non-positive slide number or a missing entry gives 0, and negative counts are
    /// raised to 0.
    /// </summary>
    public static int GetAnimationStepCount(
        IReadOnlyDictionary<int, int>? slideAnimationStepCounts,
        int slideIndexInPresentation)
    {
        return slideAnimationStepCounts != null &&
               slideIndexInPresentation > 0 &&
               slideAnimationStepCounts.TryGetValue(slideIndexInPresentation, out var stepCount)
            ? Math.Max(0, stepCount)
            : 0;
    }

    /// <summary>
    /// Takes the first active source with a positive position, in the order marker animation,
    /// optimistic, live. Otherwise it uses the cached value, floored at 0.
    /// </summary>
    public static double GetRenderedSlideVisualIndex(
        bool markerAnimationActive,
        double animatedVisualIndex,
        bool optimisticVisualActive,
        double optimisticVisualIndex,
        bool liveSlideActive,
        double liveVisualIndex,
        double cachedVisualIndex)
    {
        if (markerAnimationActive && animatedVisualIndex > 0)
            return animatedVisualIndex;

        if (optimisticVisualActive && optimisticVisualIndex > 0)
            return optimisticVisualIndex;

        if (liveSlideActive && liveVisualIndex > 0)
            return liveVisualIndex;

        return Math.Max(0, cachedVisualIndex);
    }
}
