/*
 * Exception thrown when downloading a dependency fails; the underlying error is kept as its inner
 * exception.
 */
using System;

namespace DependencyInstaller
{
    public class DependencyDownloadFailedException : Exception
    {
        public DependencyDownloadFailedException(string message, Exception innerException) : base(message, innerException)
        {
            
        }
    }
}
