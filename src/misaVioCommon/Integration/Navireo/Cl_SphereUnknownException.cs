using System;

namespace misaVioCommon.Integration.Navireo
{
    /// <summary>
    /// The database belongs to no system that this integration replicates.
    /// </summary>
    public class Cl_SphereUnknownException : Exception
    {
    }
}
