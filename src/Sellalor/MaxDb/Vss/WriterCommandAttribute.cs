/*
 * Marks a command class with the WriterCommands value it stands for.
 */
using System;

namespace Sellalor.MaxDb.Vss
{
    /// <summary>
    /// Allowed on classes only, at most once per class, and not inherited by subclasses.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]    
    public sealed class WriterCommandAttribute : Attribute
    {
        public WriterCommandAttribute(WriterCommands writerCommand)
        {
            WriterCommand = writerCommand;
        }

        public WriterCommands WriterCommand { get; private set; }

    }
}
