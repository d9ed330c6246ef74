create table [All$RetMerchandise Level] ([No_] int, [Description] nvarchar(50), [Size] decimal);
insert into [All$RetMerchandise Level] values (1, 'Groep', 1.5), (1, 'Groep', 1.5), (2, 'Afdeling   ', 2), (0, 'Totaal', 0), (3, 'Artikelgroep', 3.25);

create table [anaMeasuregroups] ([Measuregroup] nvarchar(50), [Table] nvarchar(50));
insert into [anaMeasuregroups] values ('Trans Line', 'Trans Line$2025'), ('TRANS line', 'Trans Line+2026!'), ('Purchase', 'Purchase Line$2026'), ('Budget Entry', 'Budget$2026');

create table [dim Company Attributes] ([Company Key] int primary key, [Name] nvarchar(50), [Country] nvarchar(50));
create table [dim Item Attributes] ([Item Key] int primary key, [Description] nvarchar(50), [Brand] nvarchar(50));
create table [dim Sales Attributes] ([Sales Key] int primary key, [Channel] nvarchar(50));

create table [All$Store] ([No_] int primary key, [Name] nvarchar(50), [City] nvarchar(50));
insert into [All$Store] values (1, 'Winkel Gent', 'Gent');
