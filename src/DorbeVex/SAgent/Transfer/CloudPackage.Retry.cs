namespace DorbeVex.SAgent.Transfer {
	using System;

	public partial class CloudPackage {
		/// <summary>
		/// Runs the action, again after each failure of the given kind, at most that many times in
		/// all; the last failure is rethrown.
		/// </summary>
		private void ExecuteWithRetry<TException>(Action action, int attempts) where TException : Exception {
			for(var attempt = 1; ; attempt++) {
				try {
					action();
					return;
				} catch(TException exception) {
					if(attempt >= attempts) {
						throw;
					}
					Log.Warn("Attempt {0} of {1} failed: {2}", attempt, attempts, exception.Message);
				}
			}
		}
	}
}
