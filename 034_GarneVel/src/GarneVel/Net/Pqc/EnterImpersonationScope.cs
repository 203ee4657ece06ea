/*
 * Opens a scope that ends when the returned object is disposed; it may return null.
 */
using System;

namespace GarneVel.Net.Pqc
{
    public delegate IDisposable EnterImpersonationScope();
}
