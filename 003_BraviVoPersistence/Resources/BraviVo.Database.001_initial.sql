-- Store version 1: settings, history events, repair plans and the packages catalog state.
-- SqliteAppStore runs each numbered file as one command; the file records its own version.
PRAGMA journal_mode = WAL;
BEGIN;
CREATE TABLE schema_migrations (version INTEGER PRIMARY KEY);
CREATE TABLE settings (key TEXT PRIMARY KEY, value_json TEXT NOT NULL);
CREATE TABLE events (
  id INTEGER PRIMARY KEY,
  correlation_id TEXT NOT NULL,
  event_code TEXT NOT NULL,
  severity TEXT NOT NULL,
  occurred_at TEXT NOT NULL,
  safe_payload_json TEXT NOT NULL
);
CREATE TABLE repair_plans (
  id TEXT PRIMARY KEY,
  plan_hash TEXT NOT NULL,
  state TEXT NOT NULL,
  created_at TEXT NOT NULL,
  expires_at TEXT NOT NULL
);
CREATE TABLE repair_actions (
  id TEXT PRIMARY KEY,
  plan_id TEXT NOT NULL REFERENCES repair_plans(id),
  package_id TEXT NOT NULL,
  action TEXT NOT NULL,
  risk TEXT NOT NULL,
  sequence INTEGER NOT NULL,
  result TEXT
);
CREATE TABLE consents (
  id TEXT PRIMARY KEY,
  plan_id TEXT NOT NULL,
  plan_hash TEXT NOT NULL,
  consent_at TEXT NOT NULL,
  expires_at TEXT NOT NULL
);
CREATE TABLE catalog_state (
  singleton INTEGER PRIMARY KEY CHECK (singleton = 1),
  sequence INTEGER NOT NULL,
  key_id TEXT NOT NULL,
  digest TEXT NOT NULL,
  verified_at TEXT NOT NULL,
  expires_at TEXT NOT NULL
);
INSERT INTO schema_migrations(version) VALUES (1);
COMMIT;
