/*
 * Resolves command instances from Autofac and lists the command classes in this assembly.
 */
using Autofac;

namespace Mtc.Commands
{
    public class CommandFactory
    {
        private readonly IComponentContext _context;

        public CommandFactory(IComponentContext context)
        {
            _context = context.Resolve<IComponentContext>();
        }

        public ICommand Create(Type commandType)
        {
            // The result is null when the type is not registered or the resolved object is not an
            // ICommand.
            return _context.ResolveOptional(commandType) as ICommand;
        }

        public Type GetCommandType(string name)
        {
            // Matching ignores case.
            return GetAllTypes().GetCommandTypeWithName(name);
        }

        public Type[] GetAllTypes()
        {
            return CommandHelper.FindAssemblyCommandTypes(typeof(CommandFactory).Assembly);
        }
    }
}
