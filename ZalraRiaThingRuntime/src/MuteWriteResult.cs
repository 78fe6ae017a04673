/*
 * Outcome codes for a write; Refused is the zero default value.
 */
namespace ZalraRia.Thing.Runtime;

internal enum MuteWriteResult
{
    Refused = 0,
    Saved = 1,
    LiveOnly = 2,
}
