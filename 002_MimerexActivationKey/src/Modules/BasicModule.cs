/*
 * Base for modules whose block is only the five-byte header. ParseBlock checks that five bytes
 * remain and that the length nibble is 5, but not the module number. The override is sealed.
 */
using System;

namespace Mimerex.ActivationKey.Modules
{
    public abstract class BasicModule : LicenseModule
    {
        private const int MODULELENGTH = 5;

        public BasicModule()
            : base()
        {
        }

        public BasicModule(int ModuleNumber, DateTime ModuleDate, bool TimeLimited)
            : base(ModuleNumber, MODULELENGTH, ModuleDate, TimeLimited)
        {
        }

        internal sealed override void ParseBlock(byte[] Data, int StartIndex)
        {
            if (Data.Length - StartIndex < MODULELENGTH) throw new ActivationKeyException();

            base.ParseBlock(Data, StartIndex);
            if (GetBlockLength() != MODULELENGTH) throw new ActivationKeyException(); // Neplatná specifikace modulu.
        }
    }
}
