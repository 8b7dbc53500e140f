/*
 * Three outcomes for launching an arrow: no bow, joined, too far.
 */
namespace Talnodor.TopDown.Core;
public enum ArrowLaunch{NoBow,Joined,TooFar}
