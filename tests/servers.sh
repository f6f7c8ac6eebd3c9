#!/usr/bin/env bash
# Sourced by tests/run.sh: real SFTP (openssh-server, internal-sftp) and FTP (vsftpd) servers on
# 127.0.0.1 for the rented-server tests, each with a config and a port of its own, and a test
# account with a password. Needs root. The caller stops them by the process ids in "pids".
# vsftpd also offers FTPS (explicit TLS) with a self-signed certificate.
need=()
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
[ -x /usr/sbin/vsftpd ] || need+=(vsftpd)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

export MIDGARDPLUS_TEST_HOST=127.0.0.1
export MIDGARDPLUS_TEST_USER=mptest
export MIDGARDPLUS_TEST_PASSWORD=$(python3 -c 'import secrets; print(secrets.token_hex(12))')
id -u "$MIDGARDPLUS_TEST_USER" >/dev/null 2>&1 || useradd --create-home --shell /bin/bash "$MIDGARDPLUS_TEST_USER"
echo "$MIDGARDPLUS_TEST_USER:$MIDGARDPLUS_TEST_PASSWORD" | chpasswd
export MIDGARDPLUS_TEST_HOME=$(getent passwd "$MIDGARDPLUS_TEST_USER" | cut -d: -f6)

servers="$work/servers"
mkdir -p "$servers" /run/sshd /var/run/vsftpd/empty

export MIDGARDPLUS_TEST_SFTP_PORT=$(free_port)
ssh-keygen -q -t ed25519 -N "" -f "$servers/host_key"
cat >"$servers/sshd_config" <<CONF
Port $MIDGARDPLUS_TEST_SFTP_PORT
ListenAddress 127.0.0.1
HostKey $servers/host_key
PidFile $servers/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $MIDGARDPLUS_TEST_USER
Subsystem sftp internal-sftp
CONF
/usr/sbin/sshd -D -f "$servers/sshd_config" -E "$servers/sshd.log" & pids+=($!)

export MIDGARDPLUS_TEST_FTP_PORT=$(free_port)
passive=$(free_port)
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout "$servers/ftps.pem" -out "$servers/ftps.pem" 2>/dev/null
cat >"$servers/vsftpd.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$MIDGARDPLUS_TEST_FTP_PORT
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chmod_enable=YES
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$passive
pasv_max_port=$((passive + 20))
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
vsftpd_log_file=$servers/vsftpd.log
ssl_enable=YES
rsa_cert_file=$servers/ftps.pem
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
CONF
/usr/sbin/vsftpd "$servers/vsftpd.conf" & pids+=($!)

wait_port "$MIDGARDPLUS_TEST_SFTP_PORT"
wait_port "$MIDGARDPLUS_TEST_FTP_PORT"
