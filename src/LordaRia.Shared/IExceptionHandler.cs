using System;

namespace LORVARA.LordaRia.Shared
{
    /// <summary>
    /// Takes care of the exceptions caught by a class. The caller hands in its own implementation.
    /// </summary>
    public interface IExceptionHandler
    {
        void Handle(Exception ex);
    }
}
