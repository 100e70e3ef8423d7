/*
 * Empty class whose Execute method does nothing; it holds no state.
 */
using global::Microsoft.AspNetCore.Components;

namespace StarCitizenOverlay.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
