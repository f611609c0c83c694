using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Common.Debugging
{
	/// <summary>
	/// Debug overrides from Quirks.xml beside the program: each child element of the root is the
	/// container of that name, each of its attributes one property.
	/// </summary>
	internal sealed class Quirks
	{
		[NotNull]
		public static readonly Quirks Instance = new Quirks();

		private Quirks()
		{
		}

		[NotNull]
		public QuirkContainer this[[NotNull] String name] => new QuirkContainer(name);
	}

	internal sealed class QuirkContainer
	{
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

		[NotNull]
		private readonly String name;

		public QuirkContainer([NotNull] String name)
		{
			this.name = name;
		}

		/// <summary>
		/// The file is read on each call, so that it may be written or removed while the program runs.
		/// </summary>
		[NotNull]
		public IReadOnlyList<String> PropertyNames => GetProperties().Select(property => property.Name.LocalName).ToList();

		public KeyValuePair<String, T> Get<T>([NotNull] String propertyName)
		{
			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}.{2})", nameof(Get), name, propertyName);
			String text = GetProperties().First(property => property.Name.LocalName == propertyName).Value;
			return new KeyValuePair<String, T>(propertyName, (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
		}

		[NotNull]
		private IEnumerable<XAttribute> GetProperties()
		{
			String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quirks.xml");
			XElement container = File.Exists(path) ? XDocument.Load(path).Root?.Element(name) : null;
			return container?.Attributes() ?? Enumerable.Empty<XAttribute>();
		}
	}
}
