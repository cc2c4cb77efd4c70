/*
 * Immutable record holding one lesson's start time and display strings.
 */
using System;

namespace MelviVia.Windows.Models;

public sealed record LessonDisplayItem(
    DateTimeOffset StartTime,
    string StudentName,
    string Platform,
    string State,
    string Detail,
    string Badge);
