using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using System;

namespace Dratara.Infrastructure.Communication.Epso3Net.Views
{
	/// <summary>
	/// Object view filled in by the device view while it walks the device's objects. Only ClassCode
	/// and Index are fixed at construction; the rest are set afterwards through the settable
	/// properties.
	/// </summary>
	public class GenericObjectView : IEpsoObjectView
	{
		/// <summary>
		/// Index is the object number on the device; the device view creates these for numbers from
		/// 2 upward, object 1 being the device itself.
		/// </summary>
		public GenericObjectView(ObjectClassCode classCode, int index)
		{
			ClassCode = classCode;
			Index = index;
		}

		#region Implementation of IEpsoObjectView

		#region Properties

		/// <summary>
		/// Gets the class code.
		/// </summary>
		/// <value>
		/// The class code.
		/// </value>
		public ObjectClassCode ClassCode { get; private set; }

		/// <summary>
		/// Gets the index.
		/// </summary>
		/// <value>
		/// The index.
		/// </value>
		public int Index { get; private set; }

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name { get; set; }

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>
		/// The description.
		/// </value>
		public string Description { get; set; }

		/// <summary>
		/// Gets the default function.
		/// </summary>
		/// <value>
		/// The default function.
		/// </value>
		public string DefaultFunction { get; set; }

		/// <summary>
		/// Gets the type of the object.
		/// </summary>
		/// <value>
		/// The type of the object.
		/// </value>
		public string ObjectType { get; set; }

		/// <summary>
		/// Gets the comment.
		/// </summary>
		/// <value>
		/// The comment.
		/// </value>
		public string Comment { get; set; }

		/// <summary>
		/// Gets the stat val.
		/// </summary>
		/// <value>
		/// The stat val.
		/// </value>
		public string StatVal { get; set; }

		/// <summary>
		/// Gets the reporting.
		/// </summary>
		/// <value>
		/// The reporting.
		/// </value>
		public string Reporting { get; set; }

		/// <summary>
		/// Gets the position.
		/// </summary>
		/// <value>
		/// The position.
		/// </value>
		public int Position { get; set; }
		#endregion
		#endregion

	}
}
