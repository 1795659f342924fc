using System;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Exceptions;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// A CloudPackageException indicates a problem with a DataUnit during write or zip operation
    /// </summary>
    public class CloudPackageException : SOSException
    {
        /// <summary>
        /// May be the package itself or the baseline of the file being written when the error
        /// happened.
        /// </summary>
        private DataUnit target;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="innerException"></param>
        /// <param name="target">DataUnit, this exception relates to</param>
        public CloudPackageException(Exception innerException, DataUnit target) : base(String.Empty, innerException)
        {
            Target = target;
        }

        /// <summary>
        /// The DataUnit this exception relates to
        /// </summary>
        public DataUnit Target
        {
            get { return target; }
            private set { target = value; }
        }
    }
}
