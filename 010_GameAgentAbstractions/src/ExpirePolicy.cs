/*
 * Options named Notify, Cancel and Retry as byte values; Notify is zero and so is the default.
 */
namespace GameAgent.Abstractions;

public enum ExpirePolicy : byte
{
    Notify = 0,
    Cancel = 1,
    Retry = 2,
}
