/*
 * Exception type with constructors for no message or a given message.
 */
using System;

namespace LANLADOR.Security.Cryptography.Encryption.Basic
{
    public class EncryptionValidationException : 
        Exception
    {
        public EncryptionValidationException()
        {}
        
        public EncryptionValidationException(string message) : base(message)
        {}
    }
}
