-- Schema and starting rows of the process-classification database "tzz" (built into data/tzz with
-- python3 -c "import sqlite3; sqlite3.connect('data/tzz').executescript(open('data/tzz.sql').read())").
CREATE TABLE Class (ClassID INTEGER PRIMARY KEY, ClassName TEXT);
CREATE TABLE PriClassRel (ClassID INTEGER, PriID INTEGER);
CREATE TABLE whitelist (APPTitle TEXT, ProcessName TEXT, Class INTEGER);
CREATE TABLE Tzz (DisplayName TEXT, ProName TEXT, Type INTEGER, MainWindowsTitle TEXT, SignInfo TEXT, Class INTEGER,
                  Description TEXT, DLLNames TEXT, ProNameKeyWords TEXT, Probability REAL);
INSERT INTO Class VALUES (1, 'Game'), (2, 'Meeting'), (3, 'Video'), (4, 'Browser'), (5, 'Download');
INSERT INTO PriClassRel VALUES (1, 3), (2, 3), (3, 2), (4, 1), (5, 1);
INSERT INTO whitelist VALUES ('Steam', 'steam', 1), ('Zoom', 'zoom', 2), ('Microsoft Teams', 'Teams', 2),
  ('VLC', 'vlc', 3), ('Firefox', 'firefox', 4), ('Chrome', 'chrome', 4);
INSERT INTO Tzz VALUES
  ('Game', NULL, 0, 'game', NULL, 1, 'game', NULL, 'game', 0.9),
  ('Meeting', NULL, 0, 'meeting', NULL, 2, 'meeting conference', NULL, 'meet', 0.9),
  ('Video player', NULL, 0, 'player', NULL, 3, 'player video', NULL, 'player', 0.85),
  ('Browser', NULL, 0, 'browser', NULL, 4, 'browser', NULL, 'browser', 0.85),
  ('Download', NULL, 0, 'download', NULL, 5, 'download torrent', NULL, 'torrent download', 0.85),
  ('Media engine', NULL, 0, NULL, NULL, 3, NULL, 'libavcodec', NULL, 0.6);
