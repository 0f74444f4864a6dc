/*
 * Turns slide position, elapsed time and per-slide hints into a pace verdict for the speaker.
 * Analyze first merges section defaults into a private copy of the slide hints. It then walks
 * every slide once, building the whole-deck effective slide count and the remaining effective
 * slides and minimum seconds from the current slide onward. It compares the planned seconds per
 * effective slide with the seconds now available per remaining effective slide. The result carries
 * a recommendation, display text, a 0–100 scale where 50 is on pace, and a confidence value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Timerinator.Services;

/// <summary>
/// ScaleValue is 0–100 with 50 meaning exactly on pace; TimeRemaining excludes reserved break time.
/// </summary>
public sealed record PaceAnalysisResult(
    bool IsAvailable,
    PaceRecommendation Recommendation,
    string StatusText,
    string RecommendationText,
    int RawSlidesRemaining,
    double EffectiveSlidesRemaining,
    TimeSpan TimeRemaining,
    TimeSpan PaceNeededPerSlide,
    TimeSpan PlannedPacePerSlide,
    double ScaleValue,
    string AssumptionText,
    double Confidence);

public static class PaceAnalysisService
{
    /// <summary>
    /// A current slide marked IgnoreBriefVisit that has been shown for less than this counts as
    /// weight zero, so clicking past it does not skew pace.
    /// </summary>
    private const double BriefVisitSeconds = 1.5;
    /// <summary>
    /// Used only as the weight multiplier for transition slides in EffectiveWeight.
    /// </summary>
    private const double TransitionWeightMultiplier = 0.15;

    public static PaceAnalysisResult Analyze(PaceAnalysisInput input)
    {
        // Slide indexes are 1-based, so index 0 or one past the total means tracking has not
        // produced a usable position.
        if (input.TotalSlideCount <= 0 ||
            input.CurrentSlideIndex <= 0 ||
            input.CurrentSlideIndex > input.TotalSlideCount ||
            input.TotalDuration <= TimeSpan.Zero)
        {
            return NotAvailable("Start PowerPoint slide tracking to see live pacing.");
        }

        // Copying into a new dictionary lets ApplySectionDefaults write merged hints without
        // changing the caller's input.
        var hints = input.SlideHints?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value) ?? new Dictionary<int, PaceSlideHint>();
        var explicitMinimums = input.SlideMinimumSeconds ?? new Dictionary<int, double>();
        ApplySectionDefaults(hints, explicitMinimums, input.Sections);
        // Includes the current slide: on slide 5 of 20 this gives 16.
        var rawSlidesRemaining = Math.Max(0, input.TotalSlideCount - input.CurrentSlideIndex + 1);
        double totalEffectiveSlides = 0;
        double remainingEffectiveSlides = 0;
        double remainingMinimumSeconds = 0;

        // Every slide adds to the whole-deck total used for planned pace, but only the current
        // slide onward adds to the remaining figures.
        for (var slide = 1; slide <= input.TotalSlideCount; slide++)
        {
            var hint = GetHint(slide, hints, explicitMinimums);
            var weight = EffectiveWeight(hint);
            totalEffectiveSlides += weight;

            if (slide < input.CurrentSlideIndex)
                continue;

            var activeWeight = weight;
            var activeMinimum = Math.Max(0, hint.MinimumSeconds);

            if (slide == input.CurrentSlideIndex)
            {
                // Time already spent on a slide with a minimum shrinks its remaining weight
                // proportionally: minimum 60 s and 15 s elapsed leaves 0.75 of its weight.
                if (hint.IgnoreBriefVisit && input.CurrentSlideElapsed.TotalSeconds < BriefVisitSeconds)
                    activeWeight = 0;
                else if (activeMinimum > 0)
                    activeWeight *= Math.Clamp((activeMinimum - input.CurrentSlideElapsed.TotalSeconds) / activeMinimum, 0, 1);

                remainingMinimumSeconds += Math.Max(0, activeMinimum - input.CurrentSlideElapsed.TotalSeconds);
            }
            else
            {
                remainingMinimumSeconds += activeMinimum;
            }

            remainingEffectiveSlides += activeWeight;
        }

        // Also covers a deck whose slides are all ignored, so the divisions below never divide by
        // zero.
        if (totalEffectiveSlides <= 0 || remainingEffectiveSlides <= 0)
        {
            return new PaceAnalysisResult(
                true,
                PaceRecommendation.OnPace,
                "Complete",
                "On pace",
                rawSlidesRemaining,
                0,
                TimeSpan.FromSeconds(Math.Max(0, input.Remaining.TotalSeconds - Math.Max(0, input.BreakTimeRemaining.TotalSeconds))),
                TimeSpan.Zero,
                TimeSpan.Zero,
                50,
                "No weighted content slides remain.",
                0.5);
        }

        var activeBreakSeconds = Math.Max(0, input.BreakTimeRemaining.TotalSeconds);
        // Break time is reserved, so only the rest is available for slides.
        var pacingTime = TimeSpan.FromSeconds(Math.Max(0, input.Remaining.TotalSeconds - activeBreakSeconds));
        // When remaining minimums exceed the available time, the overrun comes off the time left
        // for the slides, which pushes the ratio up and signals speed-up.
        var paceNeededTime = TimeSpan.FromSeconds(Math.Max(0, pacingTime.TotalSeconds - Math.Max(0, remainingMinimumSeconds - pacingTime.TotalSeconds)));
        var paceNeeded = TimeSpan.FromSeconds(paceNeededTime.TotalSeconds / remainingEffectiveSlides);
        var plannedPace = TimeSpan.FromSeconds(input.TotalDuration.TotalSeconds / totalEffectiveSlides);
        // A ratio above 1 means less time per slide is left than planned: planned 60 s against 45
        // s needed gives 1.33, which is behind pace.
        var ratio = paceNeeded.TotalSeconds <= 0 ? double.PositiveInfinity : plannedPace.TotalSeconds / paceNeeded.TotalSeconds;
        PaceRecommendation recommendation;
        string status;
        string action;

        if (ratio > 1.15)
        {
            recommendation = PaceRecommendation.SpeedUp;
            status = "Behind pace";
            action = "Speed up";
        }
        else if (ratio < 0.85)
        {
            recommendation = PaceRecommendation.SlowDown;
            status = "Ahead of pace";
            action = "Can slow down";
        }
        else
        {
            recommendation = PaceRecommendation.OnPace;
            status = "On pace";
            action = "Stay on pace";
        }

        // Ratio 1.33 maps to 83 and ratio 0.7 to 20; an infinite ratio clamps to 100.
        var scale = Math.Clamp(50 + ((ratio - 1) * 100), 0, 100);
        // Adds 0.35 times the average effective weight per slide, so a deck of full content slides
        // reaches 1.0 and a heavily discounted deck stays nearer 0.65.
        var confidence = Math.Clamp(0.65 + (totalEffectiveSlides / Math.Max(1, input.TotalSlideCount) * 0.35), 0, 1);

        return new PaceAnalysisResult(
            true,
            recommendation,
            status,
            action,
            rawSlidesRemaining,
            remainingEffectiveSlides,
            pacingTime,
            paceNeeded,
            plannedPace,
            scale,
            BuildAssumption(rawSlidesRemaining, remainingEffectiveSlides, remainingMinimumSeconds, activeBreakSeconds),
            confidence);
    }

    private static PaceAnalysisResult NotAvailable(string message) => new(
        false,
        PaceRecommendation.NotAvailable,
        "Pace unavailable",
        "No live pace yet",
        0,
        0,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        50,
        message,
        0);

    private static PaceSlideHint GetHint(int slide, IReadOnlyDictionary<int, PaceSlideHint> hints, IReadOnlyDictionary<int, double> minimums)
    {
        // Slides without a hint count as ordinary content with weight 1 and no minimum.
        var hint = hints.TryGetValue(slide, out var value) ? value : new PaceSlideHint(slide, PaceSlideKind.Content, 1, 0, false);
        // An explicit minimum can only raise the hint's minimum, never lower it.
        if (minimums.TryGetValue(slide, out var minimum) && minimum > hint.MinimumSeconds)
            hint = hint with { MinimumSeconds = minimum };
        return hint;
    }

    private static double EffectiveWeight(PaceSlideHint hint)
    {
        if (hint.Kind == PaceSlideKind.Ignore)
            return 0;

        // A transition of weight 1 counts as 0.15 of a slide and a build as 0.4; the clamp stops
        // any slide counting as more than one.
        var kindMultiplier = hint.Kind switch
        {
            PaceSlideKind.Build => 0.4,
            PaceSlideKind.Transition => TransitionWeightMultiplier,
            _ => 1.0
        };

        return Math.Clamp(hint.Weight * kindMultiplier, 0, 1);
    }

    private static void ApplySectionDefaults(
        IDictionary<int, PaceSlideHint> hints,
        IReadOnlyDictionary<int, double> explicitMinimums,
        IReadOnlyList<PaceSectionInfo>? sections)
    {
        if (sections == null || sections.Count == 0)
            return;

        foreach (var section in sections)
        {
            // Sections without slides or with a non-positive first index are skipped.
            if (section.SlideCount <= 0 || section.FirstSlideIndex <= 0)
                continue;

            var weight = section.Kind switch
            {
                PaceSectionKind.Demo => 0.65,
                PaceSectionKind.QA => 0.5,
                _ => 1.0
            };

            // Demo and Q&A blocks reserve their remaining time as a floor; a shrinkable Q&A
            // reserves only its minimum remaining time.
            var minimum = section.Kind switch
            {
                PaceSectionKind.Demo => section.Remaining.TotalSeconds,
                PaceSectionKind.QA => section.CanShrink ? section.MinimumRemaining.TotalSeconds : section.Remaining.TotalSeconds,
                _ => 0
            };

            for (var i = 0; i < section.SlideCount; i++)
            {
                var slide = section.FirstSlideIndex + i;
                var hint = hints.TryGetValue(slide, out var existing) ? existing : new PaceSlideHint(slide, PaceSlideKind.Content, 1, 0, false);
                // The section floor goes on its first slide only, so a block's time is not counted
                // once per slide.
                var candidateMinimum = i == 0 ? Math.Max(minimum, hint.MinimumSeconds) : hint.MinimumSeconds;
                if (explicitMinimums.TryGetValue(slide, out var explicitMinimum))
                    candidateMinimum = Math.Max(candidateMinimum, explicitMinimum);

                hints[slide] = hint with
                {
                    Weight = Math.Min(hint.Weight, weight),
                    MinimumSeconds = Math.Max(0, candidateMinimum)
                };
            }
        }
    }

    private static string BuildAssumption(
        int rawSlidesRemaining,
        double effectiveSlidesRemaining,
        double minimumSecondsRemaining,
        double activeBreakSeconds)
    {
        // Weights are reported only when they move the remaining count by at least a quarter
        // slide.
        var usesWeights = Math.Abs(rawSlidesRemaining - effectiveSlidesRemaining) >= 0.25;
        var usesAnimationTiming = minimumSecondsRemaining >= 1;
        var usesBreaks = activeBreakSeconds >= 1;
        // Breaks are mentioned only together with both other factors or when they are the only
        // one.
        if (usesWeights && usesAnimationTiming && usesBreaks)
            return "Based on effective content slides, timed animation/time-block floors, and planned breaks.";

        if (usesWeights && usesAnimationTiming)
            return "Based on effective content slides and timed animation/time-block floors.";

        if (usesWeights)
            return "Based on effective content slides.";

        if (usesAnimationTiming)
            return "Includes timed animation/time-block floors.";

        if (usesBreaks)
            return "Reserves planned break time.";

        return "Based on remaining slides.";
    }
}
