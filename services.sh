#!/usr/bin/env bash
# Installs (only what is missing) and starts PostgreSQL 15, Redis and RabbitMQ on this machine.
# Safe to run twice. Creates the login and database that host/appsettings.json names.
set -euo pipefail

SUDO=""; AS_POSTGRES="runuser -u postgres --"
if [ "$(id -u)" -ne 0 ]; then SUDO="sudo"; AS_POSTGRES="sudo -u postgres"; fi
missing=()
command -v pg_ctlcluster >/dev/null 2>&1 || missing+=(postgresql)
command -v redis-server >/dev/null 2>&1 || missing+=(redis-server)
command -v rabbitmq-server >/dev/null 2>&1 || missing+=(rabbitmq-server)
if [ ${#missing[@]} -gt 0 ]; then
  $SUDO apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq "${missing[@]}" >/dev/null
fi

wait_for() { # name, command
  for _ in $(seq 1 60); do eval "$2" >/dev/null 2>&1 && return 0; sleep 1; done
  echo "$1 did not answer" >&2; return 1
}

# PostgreSQL 15
cluster=$(pg_lsclusters -h | awk '$1 == "15" {print $2; exit}')
[ -n "$cluster" ] || { $SUDO pg_createcluster 15 main >/dev/null; cluster=main; }
pg_lsclusters -h | awk -v c="$cluster" '$1 == "15" && $2 == c {print $4}' | grep -q online \
  || $SUDO pg_ctlcluster 15 "$cluster" start
wait_for PostgreSQL "pg_isready -h localhost -p 5432"
psql_admin() { $AS_POSTGRES psql -v ON_ERROR_STOP=1 -qtAc "$1"; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'payroll'")" = "1" ] \
  || psql_admin "CREATE ROLE payroll LOGIN CREATEDB PASSWORD 'payroll'"
[ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'payroll'")" = "1" ] \
  || psql_admin "CREATE DATABASE payroll OWNER payroll"

# Redis
redis-cli -h localhost ping >/dev/null 2>&1 || redis-server --daemonize yes --bind 127.0.0.1 --port 6379 --dir /tmp --save '' >/dev/null
wait_for Redis "redis-cli -h localhost ping | grep -q PONG"

# RabbitMQ
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  (RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 nohup rabbitmq-server >/tmp/rabbitmq-server.log 2>&1 &)
fi
wait_for RabbitMQ "rabbitmqctl -q await_startup"
wait_for "RabbitMQ port" "bash -c 'echo > /dev/tcp/127.0.0.1/5672'"
echo "services: PostgreSQL, Redis and RabbitMQ are up"
