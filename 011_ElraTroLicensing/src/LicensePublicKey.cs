using System;
using System.Security.Cryptography;

namespace ElraTro.Licensing
{
    /// <summary>
    /// The public half of the key that signs ElraTro licences and recovery grants. Only the public
    /// parameters are here: the modulus of a 2048-bit RSA key and the exponent 65537.
    /// </summary>
    public static class LicensePublicKey
    {
        private const string Modulus =
            "x4Esz1XxJJIJgVsZSRB9w6ZDEJ7Q68QEfKrudfetNggwG6Ovuqa/JuFANNU7Rvn12OQ4WI3qIA7+sOMjAlRg4AZLoAr+HlfbXr2gZgtprtaaoE5/wWMg/QWTk85p9sUYsRhurPdmTqaEKeAYeI1xTQpcOWlK4Pk3qHovWIDYna7OJwItSZSoRqOyjQUFldd7rmx9Rdi+yGQDJP9zVNxYAOt42OgtKv+thouTN74OyfyWtWtBmvy4Ax4iHpZTZmP0C8mPhOl/ipp7JDNERtNif6Bizz/lYi98H4g7bDZFcfwc1EAZbKPBVnHbSjyQzSU0jURHXGuEJ8msuPef8UyYmQ==";

        private const string Exponent = "AQAB";

        /// <summary>A fresh copy on every read, so no caller can change the key the others see.</summary>
        public static RSAParameters Parameters => new RSAParameters
        {
            Modulus = Convert.FromBase64String(Modulus),
            Exponent = Convert.FromBase64String(Exponent),
        };
    }
}
