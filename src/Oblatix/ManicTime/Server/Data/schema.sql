CREATE TABLE IF NOT EXISTS settings (
    scope TEXT NOT NULL,
    key TEXT NOT NULL,
    value TEXT NOT NULL,
    PRIMARY KEY (scope, key)
);

CREATE TABLE IF NOT EXISTS users (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_type TEXT NOT NULL,
    user_key TEXT NOT NULL,
    username TEXT,
    display_name TEXT,
    email TEXT,
    password TEXT,
    token TEXT,
    cookie_secret TEXT,
    lock_secret TEXT,
    password_reset_secret TEXT,
    password_reset_date TEXT,
    mail_error TEXT,
    status INTEGER NOT NULL DEFAULT 1,
    primary_team_id INTEGER,
    archived INTEGER NOT NULL DEFAULT 0,
    deleted INTEGER NOT NULL DEFAULT 0
);

-- operations and members are JSON arrays: operation names and user ids.
CREATE TABLE IF NOT EXISTS server_roles (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE,
    is_default INTEGER NOT NULL DEFAULT 0,
    operations TEXT NOT NULL DEFAULT '[]',
    members TEXT NOT NULL DEFAULT '[]'
);

INSERT OR IGNORE INTO server_roles (name, is_default, operations)
VALUES ('Administrators', 0, '["EditSettings","EditScreenshotsSettings","CreateSetup","EditTimelines","ViewUsers"]');

-- members is a JSON array of {"UserId": id, "Operations": [operation names]}.
CREATE TABLE IF NOT EXISTS teams (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    members TEXT NOT NULL DEFAULT '[]'
);

CREATE TABLE IF NOT EXISTS timelines (
    timeline_key TEXT PRIMARY KEY,
    owner_id INTEGER NOT NULL,
    schema_name TEXT NOT NULL,
    display_name TEXT
);

-- start_time and end_time are ISO 8601 texts (yyyy-MM-ddTHH:mm:ss), compared as text.
CREATE TABLE IF NOT EXISTS tags (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timeline_key TEXT NOT NULL,
    start_time TEXT NOT NULL,
    end_time TEXT NOT NULL,
    text TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS leaves (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER NOT NULL,
    leave_type_id INTEGER,
    start_date TEXT,
    end_date TEXT
);

-- tenant_id is the tenant's user id under multitenancy, else NULL.
CREATE TABLE IF NOT EXISTS leave_types (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tenant_id INTEGER,
    name TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS annual_leaves (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER NOT NULL,
    year INTEGER,
    days REAL
);

CREATE TABLE IF NOT EXISTS notifications (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER NOT NULL,
    text TEXT
);

CREATE TABLE IF NOT EXISTS tag_combination_lists (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tenant_id INTEGER,
    name TEXT,
    combinations TEXT
);

CREATE TABLE IF NOT EXISTS assignments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tenant_id INTEGER,
    expert_id INTEGER NOT NULL,
    client_id INTEGER NOT NULL
);
