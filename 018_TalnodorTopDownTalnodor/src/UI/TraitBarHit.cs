using System.Numerics;
using TalvoVia;
using Talnodor.TopDown.UI;
using SFML.Graphics;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>Hit-test geometry for one trait on the rail: its track and its pointer area.</summary>
public readonly record struct TraitBarHit(string Id, FloatRect Track, FloatRect Hit);
