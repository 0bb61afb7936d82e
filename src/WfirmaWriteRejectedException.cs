/*
 * Raised when wFirma rejects a write; it carries only the message.
 */
using System;

namespace EppCsvConverter {
  internal sealed class WfirmaWriteRejectedException : InvalidOperationException {
    public WfirmaWriteRejectedException(string message) : base(message) {}
  }
}
