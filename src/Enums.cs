/*
 * Value sets used by the controller: exit codes chosen at shutdown, message severities for
 * LogIssue, DMX presets, and byte-sized command codes for the game, detection and beamer channels.
 */
using System;

namespace Daltabex
{
    [Serializable()]
    public enum Presets
    {
        ONE = 98,
        TWO = 99,
        THREE = 100,
        FOUR = 101,
        FIVE = 102,
        SIX = 103,
        SEVEN = 104,
        EIGHT = 105,
        NONE = 97
    }

    public enum MessageType
    {
        Warning,
        Info,
        Error,
    }

    public enum ExitCode
    {
        SHUTDOWN = 0,
        REBOOT = 1,
        UPDATE_SHUTDOWN = 2,
        UPDATE_REBOOT = 3,
        FORCE_UPDATE = 4,
        ERROR = -1
    }

    /// <summary>
    /// Byte-backed with implicit values counted from 0 in declaration order, e.g. GameReady is 2,
    /// so inserting or reordering members changes the codes; the same holds for the two enums
    /// below.
    /// </summary>
    public enum GameCommand : byte
    {
        SendLanguage,
        AssetsLoaded,
        GameReady,
        GamePaused,
        GameResumed,
        TutorialSkipped,
        TutorialFinished,
        CountDown,
        Starting,
        GameConnectionRefused
    }

    public enum DetectionCommand : byte
    {
        Callibrate,
        GetPlayArea,
        SetSettings,
        DepthReset,
        GetSettings,
        ClearPlayArea,
        GetDistance,
        SetDistance,
        CheckPlayAreaStatus,
        GetOffset,
        SetOffset,
        HalfSendSize,
        SetState,
        GetState
    }

    public enum BeamerCommand : byte
    {
        PowerOn,
        PowerOff,
        PowerQuery,
        KeyStoneUp,
        KeyStoneDown,
        FocusIn,
        FocusOut,
        ZoomIn,
        ZoomOut,
        SetInputHDMI1,
        SetInputHDMI2
    }
}
