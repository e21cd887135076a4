/*
 * Reads authentication settings from a key/value dictionary and, in some helpers, falls back to an
 * environment variable when the key is absent. Keys named in the secure list hold
 * OracleOpaqueString values, and all other keys hold plain strings, so each getter checks that
 * list before casting. The SecureString variants return protected copies instead of plain text and
 * give null when neither source has a value.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using System.Security;

namespace OracleInternal.Common
{
	internal abstract class UrlAuth
	{
		protected static string GetAuthValueFromAuthParam(string[] secureAuthParameterList,Dictionary<string, object> authParameterValues, string authKey)
		{
			if (authParameterValues.ContainsKey(authKey))
			{
				// Keys in the secure list are stored as OracleOpaqueString, so a direct string
				// cast on them would throw InvalidCastException; the list decides which unwrap is
				// used.
				if (Array.IndexOf(secureAuthParameterList, authKey) >= 0)
				{
					return ((OracleOpaqueString)authParameterValues[authKey]).GetString();
				}
				return (string)authParameterValues[authKey];
			}

			// A missing key gives null, with no environment fallback, unlike
			// GetAuthValueFromAuthParamAndEnv.
			return null;
		}
		protected static bool IsAuthValueFromAuthParamExist(string[] secureAuthParameterList, Dictionary<string, object> authParameterValues, string authKey)
		{
			if (authParameterValues.ContainsKey(authKey))
			{
				return true;
			}
			return false;

		}
		protected static string GetAuthValueFromAuthParamAndEnv(string[] secureAuthParameterList, Dictionary<string, object> authParameterValues, string authKey, string envAuthKey)
		{
			// If Auth Param contains the authKey, return the value. Otherwise return the value of the authKey using the Key environment variable
			if (authParameterValues.ContainsKey(authKey))
			{
				if (Array.IndexOf(secureAuthParameterList, authKey) >= 0)
				{
					return ((OracleOpaqueString)authParameterValues[authKey]).GetString();
				}
				return (string)authParameterValues[authKey];
			}
			// Returns null when the environment variable is not set.
			return Environment.GetEnvironmentVariable(envAuthKey);
		}
		protected static SecureString GetSecuredAuthValueFromEnv(string envAuthKey)
		{
			// An empty environment value is treated like an unset one and gives null, not an empty
			// SecureString.
			if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(envAuthKey)))
			{
				return OracleOpaqueString.GetSecureString(Environment.GetEnvironmentVariable(envAuthKey).ToCharArray(), true);
			}
			return null;
		}
		protected static SecureString GetSecuredAuthValueFromAuthParamAndEnv(string[] secureAuthParameterList, Dictionary<string, object> authParameterValues, string authKey, string envAuthKey)
		{
			// If Auth Param contains the authKey, return the value. Otherwise return the value of the authKey using the Key environment variable
			if (authParameterValues.ContainsKey(authKey))
			{

				if (Array.IndexOf(secureAuthParameterList, authKey) >= 0)
				{
					return ((OracleOpaqueString)authParameterValues[authKey]).GetSecureString();
				}

				// A plain string value is copied into a new SecureString through its character
				// array, so callers get the same return type whichever way the key was stored.
				return OracleOpaqueString.GetSecureString(((string)authParameterValues[authKey]).ToCharArray(), true);


			}
			// The environment is only consulted when the dictionary lacks the key, so a dictionary
			// entry always wins.
			return GetSecuredAuthValueFromEnv(envAuthKey);
		}
	}
}
