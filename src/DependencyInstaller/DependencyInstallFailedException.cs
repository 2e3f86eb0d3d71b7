/*
 * Exception thrown when a dependency installer exits with a code that is not accepted.
 */
using System;

namespace DependencyInstaller
{
    public class DependencyInstallFailedException : Exception
    {
        public DependencyInstallFailedException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
