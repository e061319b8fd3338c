-- Seed for the stand-in DorreRia database, run by SqlExecutor.ExecuteSQLFile
drop table if exists notes;
drop table if exists user_account;
drop table if exists settings;
create table user_account (id integer primary key, email nvarchar(200), userstatus int, password nvarchar(100));
create table settings (setting_key nvarchar(100) primary key, setting_value nvarchar(400));
create table notes (id integer primary key, user_id int references user_account(id), body nvarchar(4000));
go
set identity_insert user_account on
insert into user_account (id, email, userstatus, password) values (1, 'old-admin@company.example', 1, 'locked');
insert into user_account (id, email, userstatus, password) values (2, 'ann@company.example', 0, 'secret');
set identity_insert user_account off;
insert into settings (setting_key, setting_value) values ('ADDomain', 'corp.example'), ('ADGroup', 'DorreRia users'),
    ('ADPassword', 'secret'), ('ADUser', 'svc-dorreria'), ('SiteName', 'DorreRia');
insert into notes (id, user_id, body) values (1, 2, 'First note');
go
