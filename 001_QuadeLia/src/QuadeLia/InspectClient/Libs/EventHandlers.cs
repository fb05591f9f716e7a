/*
 * Handler signatures that pass a FileContent sender, alone or with an int progress or an
 * Exception; StyleChange passes a StyleManague.
 */
using System;

namespace QuadeLia.InspectClient.Libs
{
    public delegate void ProcessEventHanlder(FileContent sender, int process);

    public delegate void CompleteEventHanlder(FileContent sender);

    public delegate void ErrorEventHanlder(FileContent sender, Exception ex);

    public delegate void StyleChange(StyleManague sender);
}
