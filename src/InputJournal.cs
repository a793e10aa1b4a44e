using System;
using System.IO;

/// <summary>
/// Writes one line for each event, its local time, kind and detail, and flushes it at once; lines
/// written from several threads never interleave.
/// </summary>
internal sealed class InputJournal {
 readonly TextWriter writer;
 readonly object gate = new object();

 internal InputJournal(TextWriter output) { writer = output; }

 internal void Add(string kind, string detail) {
  lock (gate) {
   writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
    " " + kind + " " + detail);
   writer.Flush();
  }
 }
}
