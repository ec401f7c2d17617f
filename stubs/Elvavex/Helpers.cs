// Stand-in for the Elvavex CMS helpers (not part of this module): content registration, the
// library-wide encryption, string extensions and the editable field builder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Elvavex.Contents;
using Elvavex.Web.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Helpers
{
    public static class CoreWebHelper
    {
        /// <summary>
        /// The content types that make up the repositories' model.
        /// </summary>
        public static readonly HashSet<Type> ContentTypes = new HashSet<Type>();

        public static void AddContentWithDefaults<T>(IServiceCollection services) where T : ContentBase, new()
        {
            ContentTypes.Add(typeof(T));
        }

        /// <summary>
        /// Registers the content type and its editable, keyed by the content type.
        /// </summary>
        public static void AddContentWithEditable<T, TEditable>(IServiceCollection services)
            where T : ContentBase, new() where TEditable : EditableBase<T>
        {
            AddContentWithDefaults<T>(services);
            services.AddKeyedTransient<IEditable, TEditable>(new T().ContentType);
        }
    }

    public class SecurityOptions
    {
        internal byte[] Key { get; private set; }

        public SecurityOptions UseGlobalLibKeys()
        {
            this.Key = SHA256.HashData(Encoding.UTF8.GetBytes("Elvavex stand-in library key"));
            return this;
        }
    }

    public static class SecurityHelper
    {
        /// <summary>
        /// AES encryption with the chosen key and an IV derived from it, so the same text always
        /// gives the same Base64 result.
        /// </summary>
        public static string Encrypt(string text, Action<SecurityOptions> options)
        {
            var o = new SecurityOptions();
            options(o);
            using var aes = Aes.Create();
            aes.Key = o.Key;
            var iv = MD5.HashData(o.Key);
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv));
        }
    }

    public static class StringExtensions
    {
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// Gives the fallback when the text is null or empty (with trim, also when it is white
        /// space), else the text.
        /// </summary>
        public static string IsNullOrEmpty(this string text, string fallback, bool trim)
        {
            var empty = trim ? string.IsNullOrWhiteSpace(text) : string.IsNullOrEmpty(text);
            return empty ? fallback : text;
        }

        public static string RemoveDiacritics(this string text)
        {
            var sb = new StringBuilder();
            foreach (var c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string RemoveHtml(this string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "));
        }
    }

    public static class EditableHelpers
    {
        /// <summary>
        /// A field named after the member that the expression reads.
        /// </summary>
        public static EditableFieldInfo Field<T, TValue>(this EditableBase<T> editable, Expression<Func<T, TValue>> member)
        {
            var body = member.Body is UnaryExpression unary ? unary.Operand : member.Body;
            return new EditableFieldInfo() { Name = ((MemberExpression)body).Member.Name };
        }
    }
}
