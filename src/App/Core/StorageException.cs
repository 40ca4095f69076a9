/*
 * Exception for storage failures, carrying either a default message or one the caller supplies.
 */
using System;

namespace App.Core
{
    internal class StorageException : Exception
    {
        public StorageException()
            : base("A storage error occurred.")
        {
        }

        public StorageException(string message)
            : base(message)
        {
        }
    }
}
