using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// One game of #c4 in its own vroom: the players take turns typing a column number (1 to 7),
    /// player1 first; four in a row wins.
    /// </summary>
    internal class Connect4
    {
        public UserObject player1;
        public UserObject player2;
        public ushort vroom;

        private byte[,] board = new byte[7, 6]; // [column, row from the bottom]: 0 empty, else the player's number
        private byte turn = 1; // 0 once the game is over
        private int moves;

        public Connect4(UserObject player1, UserObject player2, ushort vroom)
        {
            this.player1 = player1;
            this.player2 = player2;
            this.vroom = vroom;
        }

        public void OnText(UserObject userobj, string text)
        {
            UserObject player = turn == 1 ? player1 : player2;
            int column;

            if (turn == 0 || userobj.id != player.id || !int.TryParse(text, out column) || column < 1 || column > 7 || board[column - 1, 5] != 0)
                return;

            int row = 0;

            while (board[column - 1, row] != 0)
                row++;

            board[column - 1, row] = turn;

            if (Wins(column - 1, row))
            {
                turn = 0;
                Draw(player.name + " wins!");
            }
            else if (++moves == 42)
            {
                turn = 0;
                Draw("The board is full, nobody wins");
            }
            else
            {
                turn = (byte)(3 - turn);
                Draw((turn == 1 ? player1 : player2).name + " to play");
            }
        }

        // the board as announces to the game's vroom, top row first, then a status line
        public void Draw(string status)
        {
            for (int row = 5; row >= 0; row--)
            {
                string line = "\x000314|";

                for (int column = 0; column < 7; column++)
                    line += board[column, row] == 1 ? "\x000304 X" : board[column, row] == 2 ? "\x000312 O" : "\x000314 .";

                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket(line + "\x000314 |"));
            }

            UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\x000314  1 2 3 4 5 6 7"));
            UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\x000314" + status));
        }

        // four or more of the disc at (column, row) in a line through it
        private bool Wins(int column, int row)
        {
            int[,] directions = { { 1, 0 }, { 0, 1 }, { 1, 1 }, { 1, -1 } };

            for (int d = 0; d < 4; d++)
            {
                int count = 1;

                for (int sign = -1; sign <= 1; sign += 2)
                {
                    int x = column + sign * directions[d, 0];
                    int y = row + sign * directions[d, 1];

                    while (x >= 0 && x < 7 && y >= 0 && y < 6 && board[x, y] == board[column, row])
                    {
                        count++;
                        x += sign * directions[d, 0];
                        y += sign * directions[d, 1];
                    }
                }

                if (count >= 4)
                    return true;
            }

            return false;
        }
    }
}
