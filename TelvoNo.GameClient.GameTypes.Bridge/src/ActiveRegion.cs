/*
 * Rectangle tagged with a card number; TrickPanel tests mouse clicks against these to choose which
 * card to submit.
 */
using System.Windows.Forms;

namespace TelvoNo.GameClient.GameTypes.Bridge
{
	class ActiveRegion
	{
		internal float Top, Left, Height, Width;
		internal int card;

		internal ActiveRegion(float x, float y, float w, float h, int card)
		{
			this.Top = y; this.Left = x;
			this.Height = h;
			this.Width = w;
			this.card = card;
		}
	}
}
