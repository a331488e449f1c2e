/*
 * Event delegate with the standard sender and EventArgs signature.
 */
using System;

namespace Microsoft.EntityFrameworkCore.Migrations.Operations
{
    public delegate void FailedEventHandler(object sender, EventArgs args);
}
