/*
 * The saved timer document: title, linked PowerPoint file, schedule, budget, sections, breaks,
 * recorded runs, speakers and the per-slide maps. PresentationFileService writes it as a .timer
 * file (PascalCase JSON) and PowerPointTimerStorageService embeds the same JSON in a deck.
 */
using System;
using System.Collections.Generic;

namespace Timerinator.Models;

public class Presentation
{
    public string Name { get; set; } = "My Presentation";
    public string Title { get; set; } = "";
    public string? PowerPointPath { get; set; }
    public bool LaunchPowerPointOnOpen { get; set; }

    public string? RemoteStartSessionCode { get; set; }
    public string? RemoteStartParticipantCode { get; set; }
    public string? RemoteStartPresenterCode { get; set; }

    /// <summary>Time of day for the scheduled start; null when none is set.</summary>
    public TimeOnly? StartTime { get; set; }
    public int DelayedStartSlideIndex { get; set; } = 1;
    public int StartOffsetMinutes { get; set; }
    public int TotalAvailableMinutes { get; set; }

    public List<PresentationSection> Sections { get; set; } = new();
    public List<PresentationBreak> Breaks { get; set; } = new();
    public List<PresentationSession> Sessions { get; set; } = new();
    public List<Speaker> Speakers { get; set; } = new();

    /// <summary>Speaker id by 1-based slide index.</summary>
    public Dictionary<int, string>? SlideSpeakers { get; set; }
    public Dictionary<int, string>? SlideCallouts { get; set; }
    public Dictionary<int, double>? SlideMaximumSeconds { get; set; }
    public Dictionary<int, double>? SlideMaximumSecondsBySlideId { get; set; }
    public Dictionary<int, int>? SlideAnimationStepCounts { get; set; }
}
