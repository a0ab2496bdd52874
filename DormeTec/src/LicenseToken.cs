/*
 * Checks license tokens of the form payload.signature, where both parts are base64url. Verify
 * decodes them and checks, in order, the key id, the Ed25519 signature over the raw payload bytes
 * through VerifySignature, the version, the product and the machine fingerprint, and finally
 * expiry. It returns the first failing TokenResult. TokenData carries the issue and expiry times,
 * the seat count and the trial flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DormeTec
{
    enum TokenResult { Missing, Malformed, UnknownKey, BadSignature, WrongProduct, WrongFingerprint, Expired, OK }

    class TokenData
    {
        public long Iat, Exp;
        public int Seats;
        public bool Trial;
        /// <summary>
        /// Exp counts seconds from License.Epoch.
        /// </summary>
        public DateTime ExpUtc { get { return License.Epoch.AddSeconds(Exp); } }
    }

    static class LicenseToken
    {
        static byte[] Decode(string s)
        {
            // Converts base64url to standard base64 and restores padding, so a length of 22 gets
            // "==". A length with remainder 1 cannot be valid, and FromBase64String throws, which
            // Verify reports as Malformed.
            string t = s.Trim().Replace('-', '+').Replace('_', '/');
            if (t.Length % 4 == 2) t += "=="; else if (t.Length % 4 == 3) t += "=";
            return Convert.FromBase64String(t);
        }

        public static TokenResult Verify(string token, string fingerprint, long now, out TokenData data)
        {
            data = null;
            try
            {
                if (string.IsNullOrEmpty(token)) return TokenResult.Missing;
                string[] parts = token.Trim().Split('.');
                if (parts.Length != 2) return TokenResult.Malformed;
                byte[] payload = Decode(parts[0]), sig = Decode(parts[1]);
                // Ed25519 signatures are 64 bytes, so any other length is rejected before parsing.
                if (sig.Length != 64) return TokenResult.Malformed;
                Dictionary<string, object> o = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(payload)) as Dictionary<string, object>;
                if (o == null) return TokenResult.Malformed;
                // kid comes from the payload before the signature is checked and serves only to
                // turn away unknown keys; all later fields are read after the signature has
                // passed.
                if (Json.Str(o, "kid") != LicenseOptions.KnownKid) return TokenResult.UnknownKey;
                if (!VerifySignature(payload, sig)) return TokenResult.BadSignature;
                if (Json.Long(o, "v") != 1) return TokenResult.Malformed;
                if (Json.Str(o, "prod") != LicenseOptions.ProductCode) return TokenResult.WrongProduct;
                // The token's fp is compared with the caller's fingerprint, ignoring case.
                if (!string.Equals(Json.Str(o, "fp"), fingerprint, StringComparison.OrdinalIgnoreCase)) return TokenResult.WrongFingerprint;
                data = new TokenData { Iat = Json.Long(o, "iat"), Exp = Json.Long(o, "exp"), Seats = Json.Int(o, "seats", 0),
                    Trial = o.ContainsKey("trial") && o["trial"] is bool && (bool)o["trial"] };
                // data is filled before the expiry check, so an Expired result still carries the
                // token's fields; an exp equal to now counts as expired.
                return data.Exp <= now ? TokenResult.Expired : TokenResult.OK;
            }
            catch (Exception ex)
            {
                // Any exception, including bad base64 or bad JSON, is logged and reported as
                // Malformed.
                License.Log("token: " + ex.GetType().Name + " " + ex.Message);
                return TokenResult.Malformed;
            }
        }

        static bool VerifySignature(byte[] data, byte[] signature)
        {
            Ed25519Signer signer = new Ed25519Signer();
            // Passing false puts the signer in verification mode, using the key decoded from
            // LicenseOptions.PublicKeyBase64Url.
            signer.Init(false, new Ed25519PublicKeyParameters(Decode(LicenseOptions.PublicKeyBase64Url), 0));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }
    }
}
