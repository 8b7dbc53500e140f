/*
 * Pairs a screen position with a family name string.
 */
using System.Numerics;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.UI;

namespace Talnodor.TopDown.Aldeto;
public readonly record struct RenderedWeaponTip(Vector2 Screen, string Family);
