/*
 * Lock abstraction with a timed asynchronous Wait that returns a bool, plus Release.
 */
using System;
using System.Threading.Tasks;

namespace SSLVPNService.Helpers.Interfaces;

public interface IFileLockSync
{
    Task<bool> Wait(TimeSpan delay);
    void Release();
}
