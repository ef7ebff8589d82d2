/*
 * Four crash outcome kinds; Crash is the zero default.
 */
namespace ViewIt3D.Core.Services;

public enum CrashKind
{
    Crash,
    Aborted,
    Hang,
    Swallowed,
}
