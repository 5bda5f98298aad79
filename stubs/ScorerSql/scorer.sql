-- Stand-in for the scoring program SQL Server database: schema and seed rows, used because no
-- SQL Server and no copy of that database can be had on these machines. stubs/ScorerSql runs this
-- into a fresh SQLite file at first start. Declared types are the SQL Server types it reports.
-- Dates are text yyyy-MM-dd HH:mm:ss relative to today, GUIDs lower-case text, BIT 0/1, VPs in hundredths.

CREATE TABLE Bridmem (Compno INT, KnownAs NVARCHAR(30), Surname NVARCHAR(30), Grade NVARCHAR(10),
  Class NVARCHAR(10), RecordStatus NVARCHAR(10));
CREATE TABLE MemType (Code NVARCHAR(10), Description NVARCHAR(50));
CREATE TABLE Calendar (CalendarID INT, EventID INT, CalDate DATETIME, EventName NVARCHAR(50), EventNight INT,
  Division NVARCHAR(20), ValidEvent BIT, IsDeleted BIT);
CREATE TABLE PairData (EventID INT, CalendarID INT, Section NVARCHAR(2), PairNo INT, NSPair INT,
  Player1Name NVARCHAR(40), Player2Name NVARCHAR(40), Player1No INT, Player2No INT,
  PairSessionPercent FLOAT, PairSectionPlacing INT);
CREATE TABLE Section (ID INT, EventID INT, CalendarID INT, Letter NVARCHAR(2));
CREATE TABLE BoardScores (EventID INT, CalendarID INT, Section NVARCHAR(2), BoardNo INT, NSNo INT, EWNo INT,
  NSScore INT, EWScore INT, NSMP FLOAT, EWMP FLOAT);
CREATE TABLE PairXMLResult (EventID INT, CalendarID INT, Section INT, Board INT, PairNS INT, PairEW INT,
  Declarer NVARCHAR(1), Contract NVARCHAR(10), LeadCard NVARCHAR(3), Result NVARCHAR(10));
CREATE TABLE DealingFiles (EventID INT, CalendarID INT, RoundNo INT, HandRecID UNIQUEIDENTIFIER);
CREATE TABLE HandRecords (HandRecID UNIQUEIDENTIFIER, BoardNoReal INT, Dealer NVARCHAR(1), Vul NVARCHAR(4),
  NorthSpade NVARCHAR(13), NorthHeart NVARCHAR(13), NorthDiamond NVARCHAR(13), NorthClub NVARCHAR(13),
  EastSpade NVARCHAR(13), EastHeart NVARCHAR(13), EastDiamond NVARCHAR(13), EastClub NVARCHAR(13),
  SouthSpade NVARCHAR(13), SouthHeart NVARCHAR(13), SouthDiamond NVARCHAR(13), SouthClub NVARCHAR(13),
  WestSpade NVARCHAR(13), WestHeart NVARCHAR(13), WestDiamond NVARCHAR(13), WestClub NVARCHAR(13),
  MakeNTNorth INT, MakeNTEast INT, MakeNTSouth INT, MakeNTWest INT,
  MakeNorthSpade INT, MakeEastSpade INT, MakeSouthSpade INT, MakeWestSpade INT,
  MakeNorthHeart INT, MakeEastHeart INT, MakeSouthHeart INT, MakeWestHeart INT,
  MakeNorthDiamond INT, MakeEastDiamond INT, MakeSouthDiamond INT, MakeWestDiamond INT,
  MakeNorthClub INT, MakeEastClub INT, MakeSouthClub INT, MakeWestClub INT);
CREATE TABLE TeamData (EventID INT, TeamNo INT, TeamName NVARCHAR(30), TotalVP FLOAT, LastSeed INT,
  Player1No INT, Player1Name NVARCHAR(40), Player2No INT, Player2Name NVARCHAR(40),
  Player3No INT, Player3Name NVARCHAR(40), Player4No INT, Player4Name NVARCHAR(40),
  Player5No INT, Player5Name NVARCHAR(40), Player6No INT, Player6Name NVARCHAR(40));
CREATE TABLE TeamRoundData (RoundDataID BIGINT, EventID INT, RoundNo INT, TableNo INT, HomeAway INT,
  TeamNo INT, TeamV INT, ImpFor INT, ImpV INT, VPFor FLOAT, VPV FLOAT, isBye BIT, isTri BIT, Threeway INT,
  adjustment_imp INT, adjustment_VP FLOAT, ImpAdjFor INT, ImpAdjV INT);
CREATE TABLE TeamRoundPlayers (EventID INT, RoundNo INT, TeamNo INT, Player1No INT, Player1Name NVARCHAR(40),
  Player2No INT, Player2Name NVARCHAR(40), Player3No INT, Player3Name NVARCHAR(40),
  Player4No INT, Player4Name NVARCHAR(40));
CREATE TABLE TeamMatchSheet (EventID INT, RoundNo INT, Board INT, PairNS INT, PairEW INT, Vul NVARCHAR(4),
  Bid1 NVARCHAR(10), PlayedBy1 NVARCHAR(1), Lead1 NVARCHAR(3), Result1 NVARCHAR(5), Score1 INT,
  Bid2 NVARCHAR(10), Result2 NVARCHAR(5), Score2 INT, TeamGain INT, IMPGain INT, BoardDatum INT,
  UseAssignedIMP BIT, AssignedIMP INT);
CREATE TABLE VP_Scales (No_Boards INT, IMP_Diff INT, VP_win INT, VP_loss INT);
CREATE TABLE Ladders (LadderID INT, LadderName NVARCHAR(50), SuppliedYear INT, SuppliedMonth INT, LadderType INT);
CREATE TABLE LadderEvents (LadderID INT, CalendarID INT, Session INT, Weighting DECIMAL(9,2), Compulsory BIT);

-- Compno 0 is the visitor placeholder that the member read leaves out.
INSERT INTO Bridmem VALUES (0,NULL,'Visitor',NULL,NULL,NULL),
(1,'Ann','Baker','A','F','Current'),(2,'Bob','Cole','B','F','Current'),(3,'Cath','Dunn','A','L','Current'),
(4,'Dave','Ellis',NULL,'S','Current'),(5,'Eve','Fox','B','F','Lapsed'),(6,'Fred','Gray','C','F','Current'),
(7,'Gail','Hunt','B',NULL,'Current'),(8,'Hal','Irwin','C','S','Current');
INSERT INTO MemType VALUES ('F','Full'),('L','Life'),('S','Social');

-- 101 Mitchell and 102 Howell pairs, 103 a cancelled night named only by a ladder,
-- 201 and 202 the two nights of the teams event that builds, 203 the teams event with a bye.
INSERT INTO Calendar VALUES
(101,11,strftime('%Y-%m-%d 00:00:00','now','-3 days'),'Monday Pairs',1,'Open',1,0),
(102,12,strftime('%Y-%m-%d 00:00:00','now','-40 days'),'Thursday Howell',4,'Novice',NULL,NULL),
(103,13,strftime('%Y-%m-%d 00:00:00','now','-60 days'),'Charity Pairs',3,'Open',1,1),
(201,21,strftime('%Y-%m-%d 00:00:00','now','-21 days'),'Winter Teams',2,'Teams',1,0),
(202,21,strftime('%Y-%m-%d 00:00:00','now','-7 days'),'Winter Teams',2,'Teams',1,0),
(203,22,strftime('%Y-%m-%d 00:00:00','now','-100 days'),'Autumn Swiss',2,'Teams',1,0);

-- Mitchell: NS pairs 1-2 (NSPair 1) and EW pairs 1-2 share numbers. Howell: pairs 1-4 change direction.
INSERT INTO PairData VALUES
(11,101,'A',1,1,'Ann Baker','Bob Cole',1,2,37.5,2),(11,101,'A',2,1,'Cath Dunn','Dave Ellis',3,4,62.5,1),
(11,101,'A',1,0,'Eve Fox','Fred Gray',5,6,37.5,2),(11,101,'A',2,0,'Gail Hunt','Hal Irwin',7,8,62.5,1),
(12,102,'A',1,0,'Ann Baker','Cath Dunn',1,3,83.33,1),(12,102,'A',2,0,'Bob Cole','Eve Fox',2,5,50.0,2),
(12,102,'A',3,0,'Dave Ellis','Gail Hunt',4,7,16.67,4),(12,102,'A',4,0,'Fred Gray','Hal Irwin',6,8,50.0,2);
INSERT INTO Section VALUES (1,11,101,'A'),(2,12,102,'A');
-- -9999 is the not-played sentinel.
INSERT INTO BoardScores VALUES
(11,101,'A',1,1,1,420,NULL,0,2),
(11,101,'A',1,2,2,450,NULL,2,0),
(11,101,'A',2,1,1,110,NULL,2,0),
(11,101,'A',2,2,2,NULL,100,0,2),
(11,101,'A',3,1,2,400,NULL,0,2),
(11,101,'A',3,2,1,430,NULL,2,0),
(11,101,'A',4,1,2,NULL,140,1,1),
(11,101,'A',4,2,1,NULL,140,1,1),
(12,102,'A',1,1,2,420,NULL,2,0),
(12,102,'A',1,3,4,170,NULL,0,2),
(12,102,'A',2,4,1,-9999,NULL,1,1),
(12,102,'A',2,2,3,140,NULL,1,1),
(12,102,'A',3,3,1,NULL,600,0,2),
(12,102,'A',3,2,4,100,NULL,2,0);
-- Keyed by Section.ID, not the letter.
INSERT INTO PairXMLResult VALUES
(11,101,1,1,1,1,'N','4S','H2','='),
(11,101,1,1,2,2,'S','4S','D4','+1'),
(11,101,1,2,1,1,'N','2H','D8','='),
(11,101,1,2,2,2,'N','4H','D8','-1'),
(11,101,1,3,1,2,'S','3NT','S2','='),
(11,101,1,3,2,1,'N','3 NT','H4','+1'),
(11,101,1,4,1,2,'E','2S','H8','+1'),
(11,101,1,4,2,1,'W','3S','C4','='),
(12,102,2,1,1,2,'N','4H','SQ','='),
(12,102,2,1,3,4,'S','2H','S2','+2'),
(12,102,2,2,4,1,'','','','NP'),
(12,102,2,2,2,3,'N','2S','DA','+1'),
(12,102,2,3,3,1,'E','3NT','HK','='),
(12,102,2,3,2,4,'W','3 NT','S2','-1');
INSERT INTO DealingFiles VALUES (11,101,1,'00000011-0000-4000-8000-000000000001'),
(12,102,1,'00000012-0000-4000-8000-000000000001'),(21,201,1,'00000021-0000-4000-8000-000000000001'),
(21,201,2,'00000021-0000-4000-8000-000000000002'),(21,202,3,'00000021-0000-4000-8000-000000000003');
-- Make columns hold tricks over book.
INSERT INTO HandRecords VALUES
('00000011-0000-4000-8000-000000000001',1,'N','None','KQT7','KT874','92','J9','65','J632','AQ53','Q63','A432','Q','KJ8','AK752','J98','A95','T764','T84',4,NULL,4,NULL,5,NULL,5,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000011-0000-4000-8000-000000000001',2,'E','NS','Q9','QJ8743','K97','K3','T85','A','AJT8652','A9','AK432','K62','Q4','T75','J76','T95','3','QJ8642',2,NULL,2,NULL,NULL,NULL,NULL,NULL,3,NULL,3,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000011-0000-4000-8000-000000000001',3,'S','EW','AQJ83','T3','KQ2','T86','K6','8654','J83','K754','T7','AKQJ','AT95','J92','9542','972','764','AQ3',4,NULL,4,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000011-0000-4000-8000-000000000001',4,'W','All','J65','6','QJ73','K9742','KQ973','74','A95','A83','T2','AJT852','K4','Q65','A84','KQ93','T862','JT',NULL,2,NULL,2,NULL,3,NULL,3,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000012-0000-4000-8000-000000000001',1,'N','None','9','QJ54','J92','AK764','QJT854','K6','T74','J9','AK','AT987','K63','832','7632','32','AQ85','QT5',3,NULL,3,NULL,NULL,NULL,NULL,NULL,4,NULL,4,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000012-0000-4000-8000-000000000001',2,'E','NS','AK32','AT','J84','AK63','J6','Q7543','AKQT32','','9874','KJ8','95','T982','QT5','962','76','QJ754',2,NULL,2,NULL,3,NULL,3,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000012-0000-4000-8000-000000000001',3,'S','EW','Q632','85','862','9876','AT8','J74','QT4','JT53','J94','KQT9','KJ73','K2','K75','A632','A95','AQ4',NULL,3,NULL,3,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000021-0000-4000-8000-000000000001',1,'N','None','KJT3','A974','KQ5','J2','','KQT','AT9732','T943','AQ75','86','8','KQ8765','98642','J532','J64','A',3,NULL,3,NULL,4,NULL,4,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000021-0000-4000-8000-000000000001',2,'E','NS','T54','872','KT754','QJ','J7','K54','A32','T9543','832','AT6','J96','K872','AKQ96','QJ93','Q8','A6',NULL,3,NULL,3,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000021-0000-4000-8000-000000000002',3,'S','EW','A9','KQJ2','4','QJT654','863','3','Q852','A9732','Q752','T964','KT7','K8','KJT4','A875','AJ963','',2,NULL,2,NULL,NULL,NULL,NULL,NULL,3,NULL,3,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000021-0000-4000-8000-000000000002',4,'W','All','Q85','','K9864','AQJT7','K','K97653','A2','K963','T96432','JT8','QJ','52','AJ7','AQ42','T753','84',NULL,3,NULL,3,NULL,NULL,NULL,NULL,NULL,4,NULL,4,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000021-0000-4000-8000-000000000003',5,'N','NS','KQ2','Q5','T764','9872','T5','T97432','KQ9','A3','A93','AKJ8','AJ2','Q64','J8764','6','853','KJT5',4,NULL,4,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL),
('00000021-0000-4000-8000-000000000003',6,'E','EW','43','QJ85','JT84','T65','Q82','T9764','5','AK72','AT5','AK3','A732','J84','KJ976','2','KQ96','Q93',NULL,2,NULL,2,NULL,3,NULL,3,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL);

INSERT INTO TeamData VALUES
(21,1,'Aces',4000,1,1,'Ann Baker',2,'Bob Cole',3,'Cath Dunn',4,'Dave Ellis',NULL,NULL,NULL,NULL),
(21,2,'Kings',2000,2,5,'Eve Fox',6,'Fred Gray',7,'Gail Hunt',8,'Hal Irwin',NULL,NULL,NULL,NULL),
(21,3,'Queens',3000,3,11,'Ian Jones',12,'Jo King',13,'Kim Lee',14,'Len Moss',NULL,NULL,NULL,NULL),
(21,4,'Jacks',3000,4,15,'Meg Nash',16,'Ned Owen',17,'Olga Pike',18,'Pat Quinn',19,'Ray Shaw',NULL,NULL),
(22,1,'Aces',1600,1,1,'Ann Baker',2,'Bob Cole',3,'Cath Dunn',4,'Dave Ellis',NULL,NULL,NULL,NULL),
(22,2,'Kings',400,2,5,'Eve Fox',6,'Fred Gray',7,'Gail Hunt',8,'Hal Irwin',NULL,NULL,NULL,NULL),
(22,3,'Queens',1200,3,11,'Ian Jones',12,'Jo King',13,'Kim Lee',14,'Len Moss',NULL,NULL,NULL,NULL);
-- Each match has two rows, one per team, mirroring IMPs and VPs. Event 22 has a bye row.
INSERT INTO TeamRoundData VALUES
(1001,21,1,1,1,1,2,16,0,2000,0,0,0,0,0,0,0,0),
(1002,21,1,1,2,2,1,0,16,0,2000,0,0,0,0,0,0,0),
(1003,21,1,2,1,3,4,6,10,600,1400,0,0,0,0,0,0,0),
(1004,21,1,2,2,4,3,10,6,1400,600,0,0,0,0,0,0,0),
(1005,21,2,1,1,1,3,5,0,1400,600,0,0,0,0,0,0,0),
(1006,21,2,1,2,3,1,0,5,600,1400,0,0,0,0,0,0,0),
(1007,21,2,2,1,2,4,13,0,1800,200,0,0,0,0,0,0,0),
(1008,21,2,2,2,4,2,0,13,200,1800,0,0,0,0,0,0,0),
(1009,21,3,1,1,1,4,1,5,600,1400,0,0,0,0,0,0,0),
(1010,21,3,1,2,4,1,5,1,1400,600,0,0,0,0,0,0,0),
(1011,21,3,2,1,2,3,0,13,200,1800,0,0,0,0,0,0,0),
(1012,21,3,2,2,3,2,13,0,1800,200,0,0,0,0,0,0,0),
(2001,22,1,1,1,1,2,7,0,1600,400,0,0,0,0,0,0,0),(2002,22,1,1,2,2,1,0,7,400,1600,0,0,0,0,0,0,0),
(2003,22,1,2,1,3,0,0,0,1200,0,1,0,0,0,0,0,0);
INSERT INTO TeamRoundPlayers VALUES
(21,1,1,1,'Ann Baker',2,'Bob Cole',3,'Cath Dunn',4,'Dave Ellis'),
(21,1,2,5,'Eve Fox',6,'Fred Gray',7,'Gail Hunt',8,'Hal Irwin'),
(21,1,3,11,'Ian Jones',12,'Jo King',13,'Kim Lee',14,'Len Moss'),
(21,1,4,15,'Meg Nash',16,'Ned Owen',17,'Olga Pike',18,'Pat Quinn'),
(21,2,1,3,'Cath Dunn',4,'Dave Ellis',1,'Ann Baker',2,'Bob Cole'),
(21,2,2,5,'Eve Fox',6,'Fred Gray',7,'Gail Hunt',8,'Hal Irwin'),
(21,2,3,11,'Ian Jones',12,'Jo King',13,'Kim Lee',14,'Len Moss'),
(21,2,4,15,'Meg Nash',16,'Ned Owen',19,'Ray Shaw',18,'Pat Quinn'),
(21,3,1,1,'Ann Baker',2,'Bob Cole',3,'Cath Dunn',4,'Dave Ellis'),
(21,3,2,7,'Gail Hunt',8,'Hal Irwin',5,'Eve Fox',6,'Fred Gray'),
(21,3,3,13,'Kim Lee',14,'Len Moss',11,'Ian Jones',12,'Jo King'),
(21,3,4,19,'Ray Shaw',16,'Ned Owen',17,'Olga Pike',18,'Pat Quinn');
-- Per match and board one row per room: the lower team NS, then the other team NS.
INSERT INTO TeamMatchSheet VALUES
(21,1,1,1,2,'None','4S','N','D7','=',420,'3S','+1',6,250,6,240,0,0),
(21,1,1,2,1,'None','3S','N','D7','+1',170,'4S','=',-6,-250,-6,240,0,0),
(21,1,2,1,2,'NS','3NT','E','C2','-1',50,'3NT','=',10,450,10,-220,0,0),
(21,1,2,2,1,'NS','3NT','W','D5','=',-400,'3NT','-1',-10,-450,-10,-220,0,0),
(21,1,1,3,4,'None','4S','S','H2','-1',-50,'4S','=',-10,-470,-10,240,0,0),
(21,1,1,4,3,'None','4S','N','D7','=',420,'4S','-1',10,470,10,240,0,0),
(21,1,2,3,4,'NS','2NT','E','C2','+1',-150,'3NT','=',6,250,6,-220,0,0),
(21,1,2,4,3,'NS','3NT','E','C2','=',-400,'2NT','+1',-6,-250,-6,-220,0,0),
(21,2,3,1,3,'EW','2H','N','C3','+1',140,'3H','-1',5,190,5,90,0,0),
(21,2,3,3,1,'EW','3H','S','D6','-1',-50,'2H','+1',-5,-190,-5,90,0,0),
(21,2,4,1,3,'All','4H','W','D6','=',-620,'4H','=',0,0,0,-420,0,0),
(21,2,4,3,1,'All','4H','E','ST','=',-620,'4H','=',0,0,0,-420,0,0),
(21,2,3,2,4,'EW','3H','N','C3','=',140,'2H','+1',0,0,0,90,0,0),
(21,2,3,4,2,'EW','2H','N','C3','+1',140,'3H','=',0,0,0,90,0,0),
(21,2,4,2,4,'All','4HX','E','ST','-1',200,'4H','=',13,820,13,-420,0,0),
(21,2,4,4,2,'All','4H','W','D6','=',-620,'4HX','-1',-13,-820,-13,-420,0,0),
(21,3,5,1,4,'NS','3NT','S','S6','+1',630,'3NT','=',1,30,1,430,0,0),
(21,3,5,4,1,'NS','3NT','N','HT','=',600,'3NT','+1',-1,-30,-1,430,0,0),
(21,3,6,1,4,'EW','2S','E','D2','=',-110,'3S','-1',-5,-210,-5,-60,0,0),
(21,3,6,4,1,'EW','3S','W','HQ','-1',100,'2S','=',5,210,5,-60,0,0),
(21,3,5,2,3,'NS','3NT','N','HT','-1',-100,'3NT','=',-12,-700,-12,430,0,0),
(21,3,5,3,2,'NS','3NT','S','S6','=',600,'3NT','-1',12,700,12,430,0,0),
(21,3,6,2,3,'EW','2S','W','HQ','+1',-140,'2S','=',-1,-30,-1,-60,0,0),
(21,3,6,3,2,'EW','2S','E','D2','=',-110,'2S','+1',1,30,1,-60,0,0);
INSERT INTO VP_Scales VALUES (2,0,1000,1000),(2,2,1200,800),(2,4,1400,600),(2,7,1600,400),(2,10,1800,200),(2,14,2000,0);

INSERT INTO Ladders VALUES (1,'Pairs Ladder',CAST(strftime('%Y','now') AS INT),1,1),
(2,'Teams Ladder',CAST(strftime('%Y','now') AS INT),NULL,2);
INSERT INTO LadderEvents VALUES (1,101,1,1.00,1),(1,102,1,1.00,0),(1,103,1,0.50,0),(2,201,1,0.50,0),(2,202,2,1.00,1);
