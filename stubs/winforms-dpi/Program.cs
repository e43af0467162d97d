// Stand-in for the members that the program uses and Mono's System.Windows.Forms lacks:
// Control.DeviceDpi (always 96), Form.OnDpiChanged (does nothing, never raised) and
// DpiChangedEventArgs. Writes a copy of Mono's assembly with them, which Mono loads from the exe's
// folder before its own. Usage: winforms-dpi <Mono's System.Windows.Forms.dll> <output dll>
using Mono.Cecil;
using Mono.Cecil.Cil;

var asm = AssemblyDefinition.ReadAssembly(args[0]);
var m = asm.MainModule;
var control = m.GetType("System.Windows.Forms.Control");
var form = m.GetType("System.Windows.Forms.Form");
var cancelArgs = m.GetType("System.Windows.Forms.FormClosingEventArgs").BaseType;

var dpiArgs = new TypeDefinition("System.Windows.Forms", "DpiChangedEventArgs",
    TypeAttributes.Public | TypeAttributes.BeforeFieldInit, cancelArgs);
m.Types.Add(dpiArgs);

var get = new MethodDefinition("get_DeviceDpi",
    MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, m.TypeSystem.Int32);
get.Body.GetILProcessor().Emit(OpCodes.Ldc_I4, 96);
get.Body.GetILProcessor().Emit(OpCodes.Ret);
control.Methods.Add(get);
control.Properties.Add(new PropertyDefinition("DeviceDpi", PropertyAttributes.None, m.TypeSystem.Int32) { GetMethod = get });

var onDpi = new MethodDefinition("OnDpiChanged",
    MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, m.TypeSystem.Void);
onDpi.Parameters.Add(new ParameterDefinition("e", ParameterAttributes.None, dpiArgs));
onDpi.Body.GetILProcessor().Emit(OpCodes.Ret);
form.Methods.Add(onDpi);

asm.Write(args[1]);
