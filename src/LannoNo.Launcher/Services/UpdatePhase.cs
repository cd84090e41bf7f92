/*
 * Declares the stages an update run can be in, including errors.
 */
namespace LannoNo.Launcher;

public enum UpdatePhase { Checking, Verifying, Downloading, UpToDate, Done, Error, LauncherRestart }
