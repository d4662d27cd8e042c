/*
 * Declares two add-on modules with no data beyond the shared five-byte header. The parameterless
 * constructors serve parsing by module number; the dated ones build a module directly.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Mimerex.ActivationKey.Modules
{
    public class ElectronicHandoverForms : BasicModule
    {
        public const int MODULENUMBER = 2748;

        public ElectronicHandoverForms()
            : base()
        {
        }

        public ElectronicHandoverForms(DateTime ModuleDate, bool TimeLimited)
            : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class AttendanceModule : BasicModule
    {
        public const int MODULENUMBER = 943;

        public AttendanceModule()
            : base()
        {
        }

        public AttendanceModule(DateTime ModuleDate, bool TimeLimited)
            : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }
}
