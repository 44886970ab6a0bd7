/*
 * Runs the client side of a four-seat bridge game: seating, bidding, trick play and scoring.
 * Clients stay in step through shared game data that the owning client writes with SetData under
 * keys such as "p N", "state", "dealer" and "cards". Each client reads those key/value pairs in
 * ProcessGameCode, and DoParseGameToken applies them, so a new "state" value runs the State setter
 * on that client. Non-owners send StandUp and SitDown commands to the owner instead of writing
 * seats themselves. After each incoming bid or card the owner asks for the next one, and Score
 * turns finished deals into per-partnership totals that it draws.
 */
using System;
using System.Text;
using TelvoNo.Net;
using TelvoNo.Net.Games;

namespace TelvoNo.GameClient.GameTypes.Bridge
{
    using System.Windows.Forms;
    using System.Drawing;

    using TelvoNo.GameClient.GameTypes.Bridge.UI;
    using TelvoNo.Components;

    /// <summary>
    /// Holds one table's seats, hands, contract and phase, and reaches its panels through the
    /// SetupForm created in the constructor.
    /// </summary>
    public class BridgeGame : BaseGame
    {
        /// <summary>
        /// trumps is derived from the contract's bid in DoParseGameToken, and declarer % 2 picks
        /// the scoring side.
        /// </summary>
        internal int trumps, dealer, declarer;
        internal Contract contract;
        internal Score Score;
        /// <summary>
        /// A permutation of the 52 card numbers: entries 0 to 12 belong to seat 0, entries 13 to 25
        /// to seat 1, and so on (see AssignCards).
        /// </summary>
        internal byte[] cards;

        /// <summary>
        /// These three panel accessors cast SetupForm on every call, so they can only be used after
        /// the constructor has created the form.
        /// </summary>
        internal BidPanel bp
        {
            get
            {
                return ((SetupForm)SetupForm).bp;
            }
        }

        internal TrickPanel tp
        {
            get
            {
                return ((SetupForm)SetupForm).tp;
            }
        }

        internal DebriefPanel dp
        {
            get
            {
                return ((SetupForm)SetupForm).dp;
            }
        }

        internal GameState state;

        internal GameState State
        {
            get
            {
                return state;
            }
            set
            {
                // The setter does not compare the new value with the old one, so assigning the
                // same state again repeats that state's work. The form is told about the change
                // before any per-state work runs.
                GameState old_state = state;
                state = value;
                Console.WriteLine("State changed from " + old_state + " to " + state);
                ((SetupForm)SetupForm).ChangeGameState(old_state, value);

                int i;
                ByteBuilder b = new ByteBuilder();
                switch (state)
                {
                    case GameState.Setup:
                        if (OwnsGame)
                        {
                            b.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
                            // Sends the game's flags with bit 4 cleared; only the owner sends
                            // this.
                            b.AddParameter(ClientInfo.UintToBytes(game.Flags & ~4u), 2);
                            lobby.SendMessage(0x72723009u, b.Read(0, b.Length), 0);
                        }
                        // Setup clears every seat's hand and both scores on each client, not just
                        // on the owner.
                        for (i = 0; i < 4; i++)
                            Players[i].clear();
                        Score.clear();
                        break;

                    case GameState.Bidding:
                        bp.Clear();
                        dummy = null;
                        if (OwnsGame)
                        {
                            // The owner deals and publishes the cards and dealer first, then fills
                            // its own hands and asks for the first bid. Other clients fill their
                            // hands when the "cards" key reaches DoParseGameToken.
                            cards = DealByte(52);
                            // The dealer value is only incremented here, starting from the 0 the
                            // constructor publishes, so the first deal is published with dealer 1.
                            dealer = dealer + 1;
                            SetData("cards", new Parameter(cards, 4), false, 1);
                            SetData("dealer", dealer, false, 1);

                            AssignCards(cards);
                            bp.UpdateText();
                            bp.NextBid();
                        }
                        break;

                    case GameState.Playing:
                        tp.Clear();
                        if (OwnsGame)
                        {
                            tp.UpdateText();
                            tp.NextPlay();
                        }
                        break;
                    case GameState.Debrief:
                        // declarer % 2 maps seats 0 and 2 to side 0 and seats 1 and 3 to side 1.
                        // This matches the NS/EW order of TricksWon and of Score.Teams.
                        Score.addScore(declarer % 2, contract.bid, TricksWon[declarer % 2], contract.doublestate);
                        dp.Clear();
                        break;
                }
            }
        }
        
        internal BridgePlayer[] Players = new BridgePlayer[4]; // N/E/S/W

        /// <summary>
        /// Cleared at the start of each bidding; IsControlled and CanSee compare seats against it
        /// by reference.
        /// </summary>
        internal BridgePlayer dummy = null;
        /// <summary>
        /// Set from the "autofill" key. It decides whether an emptied seat becomes null or stays as
        /// a computer seat.
        /// </summary>
        internal bool FillWithAI = false;
        internal int[] TricksWon = new int[2]; // NS/EW
        /// <summary>
        /// Messages from DebugLog reach the chat only if their level is at most this value.
        /// </summary>
        private int DebugLevel = 0;

        /// <summary>
        /// Builds four linked seats, then either publishes the starting data (owner) or asks for it
        /// (other clients), and finally announces the local member.
        /// </summary>
        internal BridgeGame(ClientLobbyProxy cl, GameInfo gi)
            : base(cl, gi)
        {
            if (SetupForm == null)
                SetupForm = new SetupForm(this);

            Score = new Score(this);

            int i;
            for (i = 0; i < 4; i++)
                Players[i] = new BridgePlayer(this);

            for (i = 0; i < 4; i++)
            {
                // Links the seats in a ring. For example, seat 3 gets left = 0, opposite = 1 and
                // right = 2.
                Players[i].left = Players[(i + 1) % 4];
                Players[i].opposite = Players[(i + 2) % 4];
                Players[i].right = Players[(i + 3) % 4];
                Players[i].posn = i;
            }

            // Starts at -1, so the first "state" value received is logged as a change from -1 and
            // triggers that state's setup.
            state = (GameState)(-1);

            ByteBuilder b = new ByteBuilder();
            if (OwnsGame)
            {
                Score.clear();
                for (i = 0; i < 4; i++)
                    SetData("p " + i, 0, false, 1);
                SetData("dealer", 0, false, 1);
                SetData("state", (int)GameState.Setup, false, 1);
				SetData("autofill", 1, false, 1);
            }
            else
            {
                // A non-owner asks for each key the owner set; the reply is parsed in
                // ProcessGameCode under codes 0x7272E005u/0x7272E006u.
                b.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
                b.AddParameter(Encoding.UTF8.GetBytes("autofill"), 3);

                for (i = 0; i < 4; i++)
                    b.AddParameter(Encoding.UTF8.GetBytes("p " + i), 3);

                b.AddParameter(Encoding.UTF8.GetBytes("dealer"), 3);
                b.AddParameter(Encoding.UTF8.GetBytes("state"), 3);
                lobby.SendMessage(0x7272E006u, b.Read(0, b.Length), 0);
            }
            b.Clear();
            // announce yourself
            b.AddParameter(ClientInfo.IntToBytes(Lobby.MyID), 1);
            b.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
            // Sets bit 1 in this member's player flags. AllAreReady tests the same bit.
            b.AddParameter(ClientInfo.UintToBytes(Game.PlayerFlags[Lobby.MemberIndexInGame(Lobby.MyID, Game.ID)] | 1u), 2);
            lobby.SendMessage(0x72723002u, b.Read(0, b.Length), 0);
            b.Clear();
            // The first parameter is the code that ProcessGameCode handles by printing the text
            // into the game chat.
            b.AddParameter(ClientInfo.UintToBytes(0x7272AFFDu), 1);
            b.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
            b.AddParameter(Encoding.UTF8.GetBytes(Lobby.Me.DisplayName + " joined the game"), 1);
            Lobby.SendMessage(0x72720003u, b.Read(0, b.Length), 0);

            ((SetupForm)SetupForm).Show();
        }

        /// <summary>
        /// Each seat's hand is cleared before filling, because a deal may arrive more than once.
        /// For example, cards[13] is the first card for seat 1 (13 / 13 = 1).
        /// </summary>
        private void AssignCards(byte[] cards)
        {
            int i;
            for (i = 0; i < 4; i++)
                Players[i].clear();

            for (i = 0; i < 52; i++)
                Players[i / 13].cards[cards[i]] = true;
        }

        /// <summary>
        /// On the owner, setting "state" to Bidding makes each client that receives it run the
        /// Bidding branch of the State setter.
        /// </summary>
        public override void StartGame()
        {
            if (OwnsGame)
            {
				SetData("autofill", 1, false, 1);
                SetData("state", (int)GameState.Bidding, false, 1);
            }
        }

        // -1 if not in game
        internal int GetSeat(int id)
        {
            int i;
            for (i = 0; i < 4; i++)
                if (Players[i] != null && Players[i].Player != null && Players[i].Player.ID == id)
                    return i;
            return -1;
        }

        /// <summary>
        /// A null member writes -1, which DoParseGameToken treats as an empty seat.
        /// </summary>
        private void DoSetSeat(int seat, MemberInfo mem)
        {
            if (mem == null)
                SetData("p " + seat, -1, false, 1);
            else
                SetData("p " + seat, mem.ID, false, 1);
            ((SetupForm)SetupForm).Update(game);
        }

        /// <summary>
        /// Moving from one seat to another first frees the old seat, then takes the new one. A
        /// value of -1 only stands up. The owner writes the seats directly and sits a member only
        /// on an empty or computer seat; other clients send commands to the owner.
        /// </summary>
        internal void SetSeat(int id, int value)
        {
            int cur = GetSeat(id);
            if (value == cur)
                return;
            if (cur != -1)
            {
                if (OwnsGame)
                {
                    DoSetSeat(cur, null);
                }
                else
                {
                    SendToGameOwner(BridgeCommands.StandUp, new byte[0], 0);
                }
            }
            if (value != -1)
            {
                if (OwnsGame)
                {
                    if (Players[value] == null || Players[value].Player == null)
                        DoSetSeat(value, lobby.Member(id));
                }
                else
                {
                    SendToGameOwner(BridgeCommands.SitDown, ClientInfo.IntToBytes(value), 1);
                }
            }
        }

        /// <summary>
        /// Reading finds the local member's seat (-1 if unseated); writing asks to move there
        /// through SetSeat.
        /// </summary>
        internal int MySeat
        {
            get
            {
                return GetSeat(lobby.MyID);
            }
            set
            {
                SetSeat(lobby.MyID, value);
            }
        }

        /// <summary>
        /// Returns true for codes handled here and passes any other code to the base class.
        /// </summary>
        public override bool ProcessGameCode(ClientLobbyProxy lobby, uint code, ByteBuilder data, ref int datapos)
        {
            int i;
            switch (code)
            {
                case 0x7272E005u:
                case 0x7272E006u:
                    // The data is a run of key/value parameter pairs, read until the end of the
                    // buffer.
                    for (; datapos < data.Length; )
                    {
                        string key = Encoding.UTF8.GetString(data.GetParameter(ref datapos).content);
                        DoParseGameToken(key, data.GetParameter(ref datapos));
                    }
                    break;

                case 0x7272A000u:
                    bool check = false;
                    // Whether the play waits on a person rather than on a computer's card already under way.
                    int turn = state == GameState.Playing ? tp.NextToPlay : -1;
                    // This is worked out before the loop below clears departed members. That way a
                    // person who left on their own turn still counts, and the owner then calls
                    // NextPlay so a computer plays the card.
                    bool waitingOnPerson = turn >= 0 && (Players[turn].isDummy ? Players[turn].opposite : Players[turn]).Player != null;
                    for (i = 0; i < 4; i++)
                        if (Players[i] != null && Players[i].Player != null && !lobby.MemberInGame(Players[i].Player.ID, game.ID))
                        {
                            ByteBuilder b = new ByteBuilder();
                            b.AddParameter(ClientInfo.UintToBytes(0x7272AFFDu), 1);
                            b.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
                            b.AddParameter(Encoding.UTF8.GetBytes(Players[i].Player.DisplayName + " left the game"), 1);
                            Players[i].Player = null;
                            Lobby.SendMessage(0x72720003u, b.Read(0, b.Length), 0);
                            check = true;
                        }
                    // Only the owner restarts the waiting bid or play, so that no other client
                    // issues a second request.
                    if (check && OwnsGame)
                    {
                        switch (state)
                        {
                            case GameState.Bidding:
                                bp.NextBid();
                                break;
                            case GameState.Playing:
                                if (waitingOnPerson)
                                    tp.NextPlay();
                                break;
                        }
                    }

                    ((SetupForm)SetupForm).Update(game);
                    break;


                case 0x7272A001u:
                    ((SetupForm)SetupForm).Update(game);
                    break;

                case 0x7272C000u:
                    // Bridge keeps no game-type data: each name and its value are read past.
                    for (; datapos < data.Length; )
                    {
                        data.GetParameter(ref datapos);
                        data.GetParameter(ref datapos);
                    }
                    break;

                case 0x7272A002u:
                    ((SetupForm)SetupForm).Chat.AddLine(Color.White, "The game owner wishes to start the game");
                    break;

                case 0x7272AFFDu:
                    string message = Encoding.UTF8.GetString(data.GetParameter(ref datapos).content);
                    ((SetupForm)SetupForm).Chat.AddLine(Color.White, message);
                    break;
                case BridgeCommands.StandUp:
					if (!OwnsGame) break;
                    // The owner frees whatever seat holds this member id.
                    int id = ClientInfo.GetInt(data.GetParameter(ref datapos).content, 0, 4);

                    int cur = GetSeat(id);
                    DoSetSeat(cur, null);

                    break;
                case BridgeCommands.SitDown:
					if (!OwnsGame) break;
                    int id2 = ClientInfo.GetInt(data.GetParameter(ref datapos).content, 0, 4);
                    int seat = ClientInfo.GetInt(data.GetParameter(ref datapos).content, 0, 4);
                    // Seat numbers from the wire outside 0 to 3 are ignored.
                    if (seat < 0 || seat >= Players.Length)
                        break;
                    cur = GetSeat(id2);

                    // The member is seated only if not already seated and the seat is empty or
                    // held by a computer.
                    if (cur == -1 && (Players[seat] == null || Players[seat].Player == null))
                        DoSetSeat(seat, lobby.Member(id2));
                    break;
                case BridgeCommands.RequestBid:
                    bp.DoButtons(true);
                    bp.UpdateText();
                    bp.Invalidate();
                    break;
                case BridgeCommands.Bid:
                    int bidPosn = ClientInfo.GetInt(data.GetParameter(ref datapos).content, 0, 4);
                    int bid = ClientInfo.GetInt(data.GetParameter(ref datapos).content, 0, 4);
                    // Out-of-range bidders or bid numbers are dropped before they reach the panel.
                    if (bidPosn < 0 || bidPosn >= bp.bids.Length || bid < 0 || bid >= BidPanel.bidnames.Length)
                        break;

                    bp.DoBid(bidPosn, bid);
                    bp.Invalidate();

                    Console.WriteLine("Bid at " + bidPosn + " of " + BidPanel.bidnames[bid]);

                    if (OwnsGame)
                        bp.NextBid();
                    break;
                case BridgeCommands.RequestCard:
                    tp.UpdateText();
                    tp.Invalidate();
                    break;
                // After showing the card, the owner waits 600 ms and then calls NextPlay on the
                // trick panel's thread through Pauser.
                case BridgeCommands.PlayCard:
                    int cardPosn = ClientInfo.GetInt(data.GetParameter(ref datapos).content, 0, 4);
                    int card = ClientInfo.GetInt(data.GetParameter(ref datapos).content, 0, 4);
                    if (cardPosn < 0 || cardPosn >= Players.Length)
                        break;

                    // An exception from the trick code is only logged, so one bad card does not
                    // stop the processing of messages.
                    try
                    {
                        tp.DoCard(cardPosn, card);
                        tp.Invalidate();

                        Console.WriteLine("Card at " + cardPosn + ": " + BridgePlayer.formatCard(card));

                        if (OwnsGame)
                            Pauser.RunAfterPause(tp, tp.NextPlay, 600);
                    }
                    catch (Exception e) { Console.WriteLine("Exception in trick code: " + e); }
                    break;
                default:
                    return base.ProcessGameCode(lobby, code, data, ref datapos);
            }
            return true;
        }

        /// <summary>
        /// The local player controls their own seat unless it is the dummy, and also controls the
        /// dummy when seated opposite. For example, with the dummy at seat 1, seat 3 controls it
        /// because (1 + 2) % 4 = 3.
        /// </summary>
        internal bool IsControlled(int inx)
        {
            if (MySeat < 0) return false;
            return (MySeat == inx && Players[inx] != dummy) ||
                (Players[inx] == dummy && MySeat == (inx + 2) % 4);
        }

        /// <summary>
        /// Seats with no member show as "Computer".
        /// </summary>
        internal string GetPlayerName(int i)
        {
            if (Players[i].Player == null)
                return "Computer";
            return Players[i].Player.DisplayName;
        }

        /// <summary>
        /// Applies one shared key to local state. Keys other than those below are ignored.
        /// </summary>
        private void DoParseGameToken(string key, Parameter p)
        {
            // The added space makes sure sp[1] exists even for keys without a number: "state"
            // splits to "state" and "".
            string[] sp = (key + " ").Split(' ');
            if (sp[0] == "p")
            {
                int inx;
                if (!int.TryParse(sp[1], out inx) || inx < 0 || inx >= Players.Length)
                    return;
                int id = ClientInfo.GetInt(p.content, 0, 4);
                // Seat values: -1 empties the seat, 0 makes it a computer seat, and any other
                // value is a member id. With FillWithAI false, -1 makes the seat null, so
                // AllAreReady returns false until someone sits.
                if (id == -1)
                {
                    if (!FillWithAI)
                        Players[inx] = null;
                    else
                        if (Players[inx] != null)
                            Players[inx].Player = null;
                }
                else if (id == 0)
                {
                    if (Players[inx] == null)
                        Players[inx] = new BridgePlayer(this);
                    Players[inx].Player = null;
                }
                else
                {
                    if (Players[inx] == null)
                        Players[inx] = new BridgePlayer(this);
                    Players[inx].Player = lobby.Member(id);
                }
                ((SetupForm)SetupForm).Update(game);
            }
            else if (sp[0] == "state")
            {
                State = (GameState)ClientInfo.GetInt(p.content, 0, 4);
            }
            else if (sp[0] == "dealer")
            {
                dealer = ClientInfo.GetInt(p.content, 0, 4);
            }
            else if (sp[0] == "autofill")
            {
				FillWithAI = ClientInfo.GetInt(p.content, 0, 4) != 0;
            }
            else if (sp[0] == "cards")
            {
                AssignCards(p.content);
            }
            else if (sp[0] == "declarer")
            {
                declarer = ClientInfo.GetInt(p.content, 0, 4);
            }
            else if (sp[0] == "contract")
            {
                // The contract arrives as two bytes, the bid and then its double state; trumps is
                // worked out again from the bid.
                contract.bid = p.content[0];
                contract.doublestate = p.content[1];
                trumps = BidPanel.getSuit(contract.bid);

            }
        }

        public override void ProcessGameChat(int MemberID, string msg, int scope)
        {
            // The chat colour is ChatColors[scope], which has four entries, for scopes 0 to 3.
            msg = lobby.Member(MemberID).Username + ": " + msg;
            ((SetupForm)SetupForm).Chat.AddLine(ChatColors[scope], msg);
        }

        /// <summary>
        /// Each message goes to the console, but with DebugLevel 0 only messages of level 0 or
        /// below reach the chat.
        /// </summary>
        internal void DebugLog(int level, string msg)
        {
            Console.WriteLine("Debug " + level + ": " + msg);
            if (level > DebugLevel) return;
            ((SetupForm)SetupForm).Chat.AddLine(Color.Blue, "Debug (" + level + "): " + msg);
        }

        internal void DoWarning(string msg)
        {
            ((SetupForm)SetupForm).Chat.AddLine(Color.Yellow, msg);
        }
        /// <summary>
        /// Computer seats and the game's creator need no ready flag; each other seated member needs
        /// bit 1 set in their player flags.
        /// </summary>
        public override bool AllAreReady()
        {
            int i;
            for (i = 0; i < 4; i++)
            {
                if (Players[i] == null) return false; // must have 4 players
                if (Players[i].Player == null) continue;

                if (Players[i].Player.ID != game.CreatorID)
                    if ((Game.PlayerFlags[Lobby.MemberIndexInGame(Players[i].Player.ID, Game.ID)] & 1u) == 0)
                        return false; // if someone isn't ready, return false
            }
            return true;
        }

        private static Color[] ChatColors = new Color[]{
        Color.Black, Color.DarkGreen, Color.Lime, Color.Aqua};

        
        /// <summary>
        /// Returns a random ordering of the numbers 0 to number - 1 by swapping each position with
        /// a random one at or after it. For example, with number = 52, position 0 swaps with one of
        /// positions 0 to 51.
        /// </summary>
        public static byte[] DealByte(byte number)
        {
            Random rnd = new Random();
            byte[] cards = new byte[number]; byte i;
            for (i = 0; i < number; i++)
                cards[i] = i;
            byte temp;
            int posn;
            for (i = 0; i < number; i++)
            {
                posn = i + rnd.Next(number - i);
                temp = cards[i]; cards[i] = cards[posn]; cards[posn] = temp;
            }
            return cards;
        }

        /// <summary>
        /// The local player sees their own hand and the dummy's hand.
        /// </summary>
        internal bool CanSee(int inx)
        {
            return inx == MySeat ||
                Players[inx] == dummy;
        }
    }

    /// <summary>
    /// Running score for one partnership. Above the line is over- and undertricks plus bonuses,
    /// below the line is contract points, and prevGames keeps the totals from earlier games.
    /// </summary>
    class TeamScore
    {
        internal int overtricks, undertricks, bonuses, contract, prevGames, games;
        internal bool vulnerable;

        internal int AboveLine
        {
            get
            {
                return overtricks + undertricks + bonuses;
            }
        }
        internal int BelowLine
        {
            get
            {
                return contract;
            }
        }

        /// <summary>
        /// Folds the current game's points into prevGames and then zeroes them, so Total stays the
        /// same.
        /// </summary>
        internal void newGame()
        {
            prevGames += AboveLine + BelowLine;
            overtricks = undertricks = bonuses = contract = 0;
        }

        /// <summary>
        /// newGame runs first and its fold into prevGames is then thrown away, leaving every count
        /// at zero.
        /// </summary>
        internal void clear()
        {
            newGame();
            prevGames = games = 0;
            vulnerable = false;
        }
        internal int Total
        {
            get
            {
                return AboveLine + BelowLine + prevGames;
            }
        }
    }

    /// <summary>
    /// Scores each finished deal for the two partnerships and draws the score sheet. Teams[NS] and
    /// Teams[EW] follow the same side numbering as declarer % 2.
    /// </summary>
    public class Score
    {
        public const int NS = 0;
        public const int EW = 1;

        // Tricks (0 to 34) 35 table
        public static int[] points_tricks = new int[]
    {
        0, 0, 0, 0, 10, 20, 20, 30, 30, 30, 40, 40, 60, 60, 60, 80, 80, 120, 120, 120,
        20, 20, 30, 30, 30, 40, 40, 60, 60, 60, 80, 80, 120, 120, 120
    };

        // Undertrick (0 to 5) 6 table
        public static int[] points_undertricks = new int[]
    {
        50, 100, 250, 100, 250, 500
    };

        // Bonuses (0 to 7) 8 table
        public static int[] points_bonuses = new int[]
    {
        0, 0, 0, 0, 0, 0, 250, 500
    };

        internal TeamScore[] Teams = new TeamScore[2];
        string winner;
        /// <summary>
        /// Stays true until clear runs in the Setup state.
        /// </summary>
        public bool gameover = true;
        /// <summary>
        /// Set when a side wins a game. The reset waits until the next addScore, so the finished
        /// game's figures stay on the sheet until then.
        /// </summary>
        internal bool new_game = false;
        BridgeGame game;

        Font f = new Font("Arial", 10);
        Font fb = new Font("Arial", 10, FontStyle.Bold);
        Font fs = new Font("Arial", 6.5f);

        System.Drawing.Brush blackBrush = new SolidBrush(Color.Black);
        System.Drawing.Pen p = new Pen(Color.Black);

        
        public Score(BridgeGame bg)
        {
            Teams[0] = new TeamScore();
            Teams[1] = new TeamScore();
            game = bg;
        }

        public void clear()
        {
            Teams[0].clear();
            Teams[1].clear();
            gameover = false;
        }

        private void newGame()
        {
            Teams[0].newGame();
            Teams[1].newGame();
            new_game = false;
        }

        /// <summary>
        /// contract is a bid number, tricks is the declaring side's trick count, and doubleinx
        /// selects a row of the tables.
        /// </summary>
        public void addScore(int side, int contract, int tricks, int doubleinx)
        {
            if (new_game) newGame();
            // CALCULATE TRICK SCORE for making contract
            int level = (contract + 2) / 5;
            int denomination = ((contract - 3) % 5);

            // Subtract tricks required to make contract
            tricks -= level + 6;

            TeamScore guys, gals;

            // Contract not made
            if (tricks < 0)
            {
                // When the contract fails, the points go to the opponents: each missing trick
                // scores points_undertricks[doubleinx], moved up three places if the declarers are
                // vulnerable. For example, doubleinx 1, vulnerable and two tricks short gives 2 ×
                // points_undertricks[4] = 500.
                guys = Teams[1 - side];
                gals = Teams[side];
                int undertrick_inx = doubleinx;
                if (gals.vulnerable)
                    undertrick_inx += 3;
                guys.undertricks += (-tricks) * points_undertricks[undertrick_inx];
                return;
            }

            guys = Teams[side];
            gals = Teams[1 - side];

            // Each doubling step moves five places along points_tricks. Continuing the example
            // with doubleinx 0 and 9 tricks: contract gains points_tricks[0] + 2 ×
            // points_tricks[5] = 40, bonuses gain points_bonuses[2] = 0, and 1 overtrick adds
            // points_tricks[20] = 20.
            int double_offset = doubleinx * 5;

            guys.contract += points_tricks[denomination];

            guys.contract += level * points_tricks[denomination + double_offset + 5];

            // bonus points
            guys.bonuses += points_bonuses[level];

            // in addition to tricks bid, get points for tricks beyond the number
            guys.overtricks += tricks * points_tricks[denomination + double_offset + 20];

            // Reaching 100 below the line wins a game and makes the side vulnerable. Winning a
            // second game ends play with a bonus of 750 if the opponents have no game, or 500
            // otherwise.
            if (guys.BelowLine >= 100)
            {
                guys.games++;
                guys.vulnerable = true;
                new_game = true;

                if (guys.games == 2)
                {
                    gameover = true;
                    if (gals.games == 0)
                        guys.bonuses += 750;
                    else
                        guys.bonuses += 500;

                    // The winner is chosen after the bonus is added, and a tie goes to E/W.
                    if (Teams[0].Total > Teams[1].Total)
                        winner = "N/S";
                    else
                        winner = "E/W";
                }
            }
        }

        /// <summary>
        /// Draws two columns, N/S then E/W, each headed by its seat names. Each value row is drawn
        /// at x + 85 + 50 × side, with its label at x + 50 and lines separating the sections.
        /// </summary>
        public void PaintOn(Graphics g, int x, int y)
        {
            BidPanel.DoAlignText(g, x + 75, y, fb, blackBrush, "N/S", 0.5f);
            BidPanel.DoAlignText(g, x + 75, y + 12, fs, blackBrush, game.GetPlayerName(0), 0.5f);
            BidPanel.DoAlignText(g, x + 75, y + 22, fs, blackBrush, game.GetPlayerName(2), 0.5f);
            BidPanel.DoAlignText(g, x + 125, y, fb, blackBrush, "E/W", 0.5f);
            BidPanel.DoAlignText(g, x + 125, y + 12, fs, blackBrush, game.GetPlayerName(1), 0.5f);
            BidPanel.DoAlignText(g, x + 125, y + 22, fs, blackBrush, game.GetPlayerName(3), 0.5f);
            p.Width = 1;
            g.DrawLine(p, x, y + 36, x + 150, y + 36);
            g.DrawLine(p, x, y + 96, x + 150, y + 96);
            g.DrawLine(p, x, y + 80, x + 150, y + 80);
            g.DrawLine(p, x, y + 112, x + 150, y + 112);
            int i;
            for (i = 0; i < 2; i++)
            {
                BidPanel.DoAlignText(g, x + 85 + 50 * i, y + 40, f, blackBrush, Teams[i].undertricks.ToString(), 1);
                BidPanel.DoAlignText(g, x + 85 + 50 * i, y + 52, f, blackBrush, Teams[i].overtricks.ToString(), 1);
                BidPanel.DoAlignText(g, x + 85 + 50 * i, y + 64, f, blackBrush, Teams[i].bonuses.ToString(), 1);
                BidPanel.DoAlignText(g, x + 85 + 50 * i, y + 80, fb, blackBrush, Teams[i].contract.ToString(), 1);
                BidPanel.DoAlignText(g, x + 85 + 50 * i, y + 96, f, blackBrush, Teams[i].prevGames.ToString(), 1);
                BidPanel.DoAlignText(g, x + 85 + 50 * i, y + 112, fb, blackBrush, Teams[i].games.ToString(), 1);
                BidPanel.DoAlignText(g, x + 85 + 50 * i, y + 128, fb, blackBrush, Teams[i].Total.ToString(), 1);
            }
            BidPanel.DoAlignText(g, x + 50, y + 42, fs, blackBrush, "Undertricks", 1);
            BidPanel.DoAlignText(g, x + 50, y + 54, fs, blackBrush, "Overtricks", 1);
            BidPanel.DoAlignText(g, x + 50, y + 66, fs, blackBrush, "Bonuses", 1);
            BidPanel.DoAlignText(g, x + 50, y + 80, fb, blackBrush, "Contract", 1);
            BidPanel.DoAlignText(g, x + 50, y + 98, fs, blackBrush, "Previous Games", 1);
            BidPanel.DoAlignText(g, x + 50, y + 112, fb, blackBrush, "Games", 1);
            BidPanel.DoAlignText(g, x + 50, y + 128, fb, blackBrush, "TOTAL", 1);
        }
    }
};
