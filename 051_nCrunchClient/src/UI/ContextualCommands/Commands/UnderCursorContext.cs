using nCrunch.Client.Model.CodeCoverage.UI;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public class UnderCursorContext
	{
		static private UnderCursorContext _context;
		private UnderCursorContext()
		{
		}

		/// <summary>
		/// Lazy creation without locking; reaching it from several threads at once could create
		/// more than one instance.
		/// </summary>
		public static UnderCursorContext Instance
		{
			get
			{
				if(_context == null)
					_context = new UnderCursorContext();
				return _context;
			}
		}
	}
}
