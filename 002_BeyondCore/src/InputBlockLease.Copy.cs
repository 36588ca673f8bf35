/*
 * Acquire reports true once and Dispose reports false once. Repeated calls in either state do
 * nothing.
 */
using System;
namespace Beyond.Core
{
 public sealed class InputBlockLease : IDisposable
 {
  readonly Action<bool> _change;
  public bool Held{get;private set;}
  public InputBlockLease(Action<bool> change)=>_change=change??throw new ArgumentNullException(nameof(change));
  public void Acquire(){if(Held)return;Held=true;_change(true);}
  public void Dispose(){if(!Held)return;Held=false;_change(false);}
 }
}
