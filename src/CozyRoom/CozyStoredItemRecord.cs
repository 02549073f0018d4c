/*
 * Serializable record of one stored item: side, item index, scrap value and local pose.
 */
using System;
using UnityEngine;

namespace CozyRoom
{
	[Serializable]
	public sealed class CozyStoredItemRecord
	{
		public string side;

		public int itemIndex;

		public int scrapValue;

		public Vector3 localPosition;

		public Quaternion localRotation;
	}
}
