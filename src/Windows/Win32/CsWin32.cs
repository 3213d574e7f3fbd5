namespace Windows.Win32
{
	using global::Windows.Win32.Foundation;
	using global::Windows.Win32.Security.Cryptography;
	using global::System;
	using global::System.CodeDom.Compiler;
	using global::System.Runtime.InteropServices;
	using global::System.Runtime.Versioning;

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal static partial class PInvoke
	{
		/// <inheritdoc cref="CertCreateCertificateContext(CERT_QUERY_ENCODING_TYPE, ReadOnlySpan{byte})"/>
		[DllImport("CRYPT32.dll", ExactSpelling = true, EntryPoint = "CertCreateCertificateContext", SetLastError = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows5.1.2600")]
		internal static unsafe extern CERT_CONTEXT* CertCreateCertificateContext(CERT_QUERY_ENCODING_TYPE dwCertEncodingType, byte* pbCertEncoded, uint cbCertEncoded);

		/// <inheritdoc cref="CertAddCertificateContextToStore" />
		[DllImport("CRYPT32.dll", ExactSpelling = true, EntryPoint = "CertAddCertificateContextToStore", SetLastError = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows5.1.2600")]
		internal static unsafe extern BOOL CertAddCertificateContextToStore(HCERTSTORE hCertStore, CERT_CONTEXT* pCertContext, uint dwAddDisposition, [Optional] CERT_CONTEXT** ppStoreContext);

		/// <inheritdoc cref="CertCloseStore" />
		[DllImport("CRYPT32.dll", ExactSpelling = true, EntryPoint = "CertCloseStore", SetLastError = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows5.1.2600")]
		internal static extern BOOL CertCloseStore(HCERTSTORE hCertStore, uint dwFlags);

		/// <inheritdoc cref="CertCreateCertificateContext(CERT_QUERY_ENCODING_TYPE, ReadOnlySpan{byte})"/>
		[SupportedOSPlatform("windows5.1.2600")]
		internal static unsafe CERT_CONTEXT* CertCreateCertificateContext(CERT_QUERY_ENCODING_TYPE dwCertEncodingType, ReadOnlySpan<byte> pbCertEncoded)
		{
			fixed (byte* pbCertEncoded2 = &pbCertEncoded.GetPinnableReference())
			{
				return CertCreateCertificateContext(dwCertEncodingType, pbCertEncoded2, (uint)pbCertEncoded.Length);
			}
		}
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal struct CERT_CONTEXT
	{
		internal CERT_QUERY_ENCODING_TYPE dwCertEncodingType;
		internal unsafe byte* pbCertEncoded;
		internal uint cbCertEncoded;
		internal unsafe CERT_INFO* pCertInfo;
		internal HCERTSTORE hCertStore;
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal struct CERT_EXTENSION
	{
		internal global::Windows.Win32.Foundation.PSTR pszObjId;
		internal global::Windows.Win32.Foundation.BOOL fCritical;
		internal CRYPT_INTEGER_BLOB Value;
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal struct CERT_INFO
	{
		internal uint dwVersion;
		internal CRYPT_INTEGER_BLOB SerialNumber;
		internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
		internal CRYPT_INTEGER_BLOB Issuer;
		internal global::System.Runtime.InteropServices.ComTypes.FILETIME NotBefore;
		internal global::System.Runtime.InteropServices.ComTypes.FILETIME NotAfter;
		internal CRYPT_INTEGER_BLOB Subject;
		internal CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
		internal CRYPT_BIT_BLOB IssuerUniqueId;
		internal CRYPT_BIT_BLOB SubjectUniqueId;
		internal uint cExtension;
		internal unsafe CERT_EXTENSION* rgExtension;
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal struct CERT_PUBLIC_KEY_INFO
	{
		internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
		internal CRYPT_BIT_BLOB PublicKey;
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	[global::System.Flags]
	internal enum CERT_QUERY_ENCODING_TYPE : uint
	{
		X509_ASN_ENCODING = 0x00000001,
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal struct CRYPT_ALGORITHM_IDENTIFIER
	{
		internal global::Windows.Win32.Foundation.PSTR pszObjId;
		internal CRYPT_INTEGER_BLOB Parameters;
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal struct CRYPT_BIT_BLOB
	{
		internal uint cbData;
		internal unsafe byte* pbData;
		internal uint cUnusedBits;
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal struct CRYPT_INTEGER_BLOB
	{
		internal uint cbData;
		internal unsafe byte* pbData;
	}
}
namespace Windows.Win32.Security.Cryptography
{
	[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal readonly struct HCERTSTORE : global::System.IEquatable<HCERTSTORE>
	{
		internal readonly unsafe void* Value;

		internal unsafe HCERTSTORE(void* value) => this.Value = value;

		public static unsafe implicit operator void*(HCERTSTORE value) => value.Value;

		public static unsafe explicit operator HCERTSTORE(void* value) => new HCERTSTORE(value);

		public static unsafe bool operator ==(HCERTSTORE left, HCERTSTORE right) => left.Value == right.Value;

		public static bool operator !=(HCERTSTORE left, HCERTSTORE right) => !(left == right);

		public unsafe bool Equals(HCERTSTORE other) => this.Value == other.Value;

		public override bool Equals(object? obj) => obj is HCERTSTORE other && this.Equals(other);

		public override unsafe int GetHashCode() => unchecked((int)this.Value);

		public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";
	}
}
namespace Windows.Win32.Foundation
{
	[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal readonly struct BOOL : global::System.IEquatable<BOOL>
	{
		internal readonly int Value;

		internal BOOL(int value)
		{
			this.Value = value;
		}

		public static implicit operator int(BOOL value) => value.Value;

		public static explicit operator BOOL(int value) => new BOOL(value);

		public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

		public static bool operator !=(BOOL left, BOOL right) => left.Value != right.Value;

		public bool Equals(BOOL other) => this.Value == other.Value;

		public override bool Equals(object? obj) => obj is BOOL other && this.Equals(other);

		public override int GetHashCode() => this.Value.GetHashCode();

		public override string ToString() => $"0x{this.Value:x}";

		internal BOOL(bool value) => this.Value = value ? 1 : 0;

		public static implicit operator bool(BOOL value) => value.Value != 0;

		public static implicit operator BOOL(bool value) => new BOOL(value);
	}
}
namespace Windows.Win32.Foundation
{
	[global::System.Diagnostics.DebuggerDisplayAttribute("{DebuggerDisplay}")]
	internal readonly unsafe struct PCSTR : global::System.IEquatable<PCSTR>
	{
		internal readonly byte* Value;

		internal PCSTR(byte* value) => this.Value = value;

		public static implicit operator byte*(PCSTR value) => value.Value;

		public static explicit operator PCSTR(byte* value) => new PCSTR(value);

		public bool Equals(PCSTR other) => this.Value == other.Value;

		public override bool Equals(object? obj) => obj is PCSTR other && this.Equals(other);

		public override int GetHashCode() => unchecked((int)this.Value);

		internal int Length
		{
			get
			{
				byte* ptr = this.Value; // Defend against fixed statements locking us to a single pointer value
				if (ptr is not null)
				{

					while (*ptr != 0)
					{
						ptr++;
					}

					return checked((int)(ptr - this.Value));
				}

				return 0;
			}
		}

		public override string? ToString() => this.Value is null ? null : new string((sbyte*)this.Value, 0, this.Length, global::System.Text.Encoding.Default);

		private string DebuggerDisplay => this.ToString();
	}
}
namespace Windows.Win32.Foundation
{
	[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal readonly unsafe struct PSTR : global::System.IEquatable<PSTR>
	{
		internal readonly byte* Value;

		internal PSTR(byte* value) => this.Value = value;

		public static implicit operator byte*(PSTR value) => value.Value;

		public static implicit operator PSTR(byte* value) => new PSTR(value);

		public static bool operator ==(PSTR left, PSTR right) => left.Value == right.Value;

		public static bool operator !=(PSTR left, PSTR right) => left.Value != right.Value;

		public bool Equals(PSTR other) => this.Value == other.Value;

		public override bool Equals(object? obj) => obj is PSTR other && this.Equals(other);

		public override int GetHashCode() => unchecked((int)this.Value);

		public override string? ToString() => new PCSTR(this.Value).ToString();

		public static implicit operator PCSTR(PSTR value) => new PCSTR(value.Value);
	}
}
