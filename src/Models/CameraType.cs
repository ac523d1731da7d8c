using System.Collections.Generic;

namespace Dalmenix.Shop.Models;

/// <summary>Tip kamere (Plastic Dome, IR Bullet...) sa listom dostupnih uglova.</summary>
public sealed record CameraType(string name, List<string> angles);
