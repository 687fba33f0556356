/// <summary>
/// Internal callback that computes a float from a pull flag, a vertical-axis flag and the current
/// origin.
/// </summary>
internal delegate float ScrollOriginResolver(bool isPull, bool isVertical, float nowOrigin);
